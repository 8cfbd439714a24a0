// Stand-in for the BestHTTP library: real HTTP over System.Net.Http. A request is a coroutine
// that runs until the request has ended; it calls back on the main thread from that coroutine.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BestHTTP
{
	public enum HTTPRequestStates { Initial, Processing, Finished, Error, Aborted, ConnectionTimedOut }

	public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

	public class HTTPRequest : IEnumerator
	{
		static HttpClient s_Client = new HttpClient();

		public HTTPRequestStates State;
		public Exception Exception;
		public HTTPResponse Response;
		public bool UseStreaming;
		public int StreamFragmentSize = 4096;
		public bool DisableCache;	// no cache is kept

		Uri m_Uri;
		OnRequestFinishedDelegate m_Callback;
		CancellationTokenSource m_Cancel = new CancellationTokenSource();
		ConcurrentQueue<byte[]> m_Fragments = new ConcurrentQueue<byte[]>();
		volatile bool m_Ended;

		public HTTPRequest(Uri uri, OnRequestFinishedDelegate callback)
		{
			m_Uri = uri;
			m_Callback = callback;
		}

		public void Send()
		{
			State = HTTPRequestStates.Processing;
			Task.Run(Receive);
		}

		public void Abort()
		{
			State = HTTPRequestStates.Aborted;
			m_Cancel.Cancel();
		}

		async Task Receive()
		{
			try {
				HttpResponseMessage message = await s_Client.GetAsync(m_Uri, HttpCompletionOption.ResponseHeadersRead, m_Cancel.Token);
				HTTPResponse response = new HTTPResponse { IsSuccess = message.IsSuccessStatusCode, Message = message.ReasonPhrase };
				if (UseStreaming) {
					Response = response;
					Stream stream = await message.Content.ReadAsStreamAsync(m_Cancel.Token);
					byte[] buffer = new byte[StreamFragmentSize];
					int n;
					while ((n = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, m_Cancel.Token)) > 0)
						m_Fragments.Enqueue(buffer[..n]);
				} else {
					response.Data = await message.Content.ReadAsByteArrayAsync(m_Cancel.Token);
					Response = response;
				}
				State = HTTPRequestStates.Finished;
			} catch (Exception e) {
				Exception = e;
				// In this stub every failure ends in Error, timeouts included; BestHTTP reports
				// connection timeouts as ConnectionTimedOut.
				State = HTTPRequestStates.Error;
			}
			m_Ended = true;
		}

		// Hands the fragments received so far to the callback; an aborted request calls back no more.
		public bool MoveNext()
		{
			if (m_Cancel.IsCancellationRequested) return false;
			bool ended = m_Ended;
			List<byte[]> fragments = new List<byte[]>();
			byte[] fragment;
			while (m_Fragments.TryDequeue(out fragment)) fragments.Add(fragment);
			if (ended || fragments.Count > 0) {
				if (Response != null) {
					Response.m_Fragments = fragments;
					Response.IsStreamingFinished = ended;
				}
				m_Callback(this, Response);
			}
			return !ended;
		}

		public object Current { get { return null; } }

		public void Reset() { }
	}

	public class HTTPResponse
	{
		public bool IsSuccess;
		public bool IsStreamingFinished;
		public string Message;
		public byte[] Data;
		internal List<byte[]> m_Fragments;

		public List<byte[]> GetStreamedFragments() { return m_Fragments; }
	}
}
