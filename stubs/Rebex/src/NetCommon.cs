// Replaces the common connection types of Rebex.Net (written from the engine's callers, not from the
// maker's code). SslMode is read by the MailKit, FluentFTP and SSH.NET clients of this replacement;
// TlsVersion and Proxy are handed on to System.Net.
using System;

namespace Rebex.Net
{
    /// <summary>
    /// None, Implicit (TLS from the start) or Explicit (STARTTLS / AUTH TLS).
    /// The engine passes its own enum with the same order (ITaskProc.SslMode: None, Implicit, Explicit),
    /// so any enum value converts to this type by its number.
    /// </summary>
    public struct SslMode : IEquatable<SslMode>
    {
        readonly int _value;

        SslMode(int value) { _value = value; }

        public static readonly SslMode None = new SslMode(0);
        public static readonly SslMode Implicit = new SslMode(1);
        public static readonly SslMode Explicit = new SslMode(2);

        public static implicit operator SslMode(Enum value) => new SslMode(Convert.ToInt32(value));

        public static bool operator ==(SslMode a, SslMode b) => a._value == b._value;
        public static bool operator !=(SslMode a, SslMode b) => a._value != b._value;
        public bool Equals(SslMode other) => _value == other._value;
        public override bool Equals(object obj) => obj is SslMode other && Equals(other);
        public override int GetHashCode() => _value;
        public override string ToString() => _value == 1 ? "Implicit" : _value == 2 ? "Explicit" : "None";
    }

    [Flags]
    public enum TlsVersion
    {
        TLS10 = 1,
        TLS11 = 2,
        TLS12 = 4,
    }

    public enum ProxyType
    {
        HttpConnect,
    }

    public class Proxy
    {
        public Proxy(ProxyType proxyType, string host, int port)
        {
            ProxyType = proxyType;
            Host = host;
            Port = port;
        }

        internal ProxyType ProxyType { get; }
        internal string Host { get; }
        internal int Port { get; }

        internal System.Net.IWebProxy ToWebProxy() => new System.Net.WebProxy(Host, Port);
    }

    /// <summary>Reads an engine enum passed where this library has its own (matched by member name).</summary>
    internal static class EnumArg
    {
        internal static T As<T>(Enum value, T fallback) where T : struct =>
            value != null && Enum.TryParse(value.ToString(), out T result) ? result : fallback;
    }
}
