// Stand-in for the SimpleJSON library shipped with the sign-in SDK: a small JSON tree (objects and string values) read by key.
using System.Collections.Generic;

namespace SimpleJSON
{
    public class JSONNode
    {
        // A missing key gives an empty node whose Value is "", so chained lookups do not throw.
        public virtual JSONNode this[string key] { get { return Empty; } set { } }
        public virtual string Value { get { return ""; } set { } }

        internal static readonly JSONNode Empty = new JSONNode();
    }

    public class JSONData : JSONNode
    {
        string value;
        public JSONData(string value) { this.value = value; }
        public override string Value { get { return value; } set { this.value = value; } }
        public override string ToString() { return value; }
    }

    public class JSONClass : JSONNode
    {
        readonly Dictionary<string, JSONNode> members = new Dictionary<string, JSONNode>();

        public override JSONNode this[string key]
        {
            get { JSONNode n; return members.TryGetValue(key, out n) ? n : Empty; }
            set { members[key] = value; }
        }
    }
}
