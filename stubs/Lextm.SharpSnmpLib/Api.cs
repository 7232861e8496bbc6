// SKELETON: signatures only; to be implemented.
using System.Net;

namespace Lextm.SharpSnmpLib
{
    public enum VersionCode { V1 = 0, V2 = 1, V3 = 3 }

    public interface ISnmpData { }

    public sealed class OctetString : ISnmpData
    {
        public OctetString(string content) { }
        public override string ToString() => "";
    }

    public sealed class ObjectIdentifier : ISnmpData
    {
        public ObjectIdentifier(string text) { }
    }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) { Id = id; }
        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }
    }
}

namespace Lextm.SharpSnmpLib.Messaging
{
    public static class Messenger
    {
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout) => throw new NotImplementedException();
    }
}
