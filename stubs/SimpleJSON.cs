// Stand-in for the SimpleJSON library, over System.Text.Json: only the members that src/ calls.
using System.Globalization;
using System.Text.Json.Nodes;

namespace SimpleJSON
{
	public class JSONNode
	{
		JsonNode m_Node;		// null for a missing key
		JsonObject m_Parent;	// where a missing key is written
		string m_Key;

		public JSONNode() : this(new JsonObject()) { }

		internal JSONNode(JsonNode node, JsonObject parent = null, string key = null)
		{
			m_Node = node;
			m_Parent = parent;
			m_Key = key;
		}

		public JSONNode this[string key] {
			get {
				JsonObject o = m_Node as JsonObject;
				return new JSONNode(o == null ? null : o[key], o, key);
			}
			set { new JSONNode(null, (JsonObject)m_Node, key).Set(value.m_Node == null ? null : value.m_Node.DeepClone()); }
		}

		/// <summary>
		/// In this stub, indexing a JSON object by position throws InvalidCastException; in
		/// SimpleJSON, an object returns its nth value.
		/// </summary>
		public JSONNode this[int index] { get { return new JSONNode(((JsonArray)m_Node)[index]); } }

		public int Count {
			get { return m_Node is JsonArray ? ((JsonArray)m_Node).Count : m_Node is JsonObject ? ((JsonObject)m_Node).Count : 0; }
		}

		// Numbers and booleans are read as JSON values or as strings.
		public int AsInt {
			get {
				double value;
				return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? (int)value : 0;
			}
		}

		public bool AsBool {
			get {
				bool value;
				return bool.TryParse(Value, out value) && value;
			}
			set { Set(JsonValue.Create(value)); }
		}

		string Value {
			get {
				string text;
				if (m_Node is JsonValue && ((JsonValue)m_Node).TryGetValue(out text)) return text;
				return m_Node == null ? null : m_Node.ToJsonString();
			}
		}

		void Set(JsonNode node)
		{
			m_Node = node;
			if (m_Parent != null) m_Parent[m_Key] = node;
		}

		public static implicit operator string(JSONNode node) { return node == null ? null : node.Value; }

		public static implicit operator JSONNode(string value) { return new JSONNode(JsonValue.Create(value)); }

		public override string ToString() { return m_Node == null ? "" : m_Node.ToJsonString(); }
	}

	public static class JSON
	{
		public static JSONNode Parse(string text) { return new JSONNode(JsonNode.Parse(text)); }
	}
}
