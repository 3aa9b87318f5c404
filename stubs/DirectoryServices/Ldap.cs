// Stand-in for System.DirectoryServices, System.DirectoryServices.ActiveDirectory,
// System.DirectoryServices.AccountManagement and System.DirectoryServices.Protocols.
// Mono lacks AccountManagement and stubs the rest (Invoke, Sort, the ActiveDirectory namespace and
// LdapConnection throw NotImplementedException), so this assembly (Stubs.DirectoryServices) gives
// the members the project calls, with the same names, doing the work over LDAP with Mono's
// Novell.Directory.Ldap. Only what the project's code calls is here.
//
// Where Windows uses the machine's domain logon, this stand-in uses environment variables that the
// start sets as the application pool's identity:
//   USERDNSDOMAIN       the current domain and forest (Forest.GetCurrentForest, Domain.GetCurrentDomain,
//                       serverless "LDAP://DN" paths), e.g. EXAMPLE.TEST
//   DIRECTORY_USER      the account used when no user name is given (e.g. EXAMPLE\svc-directory)
//   DIRECTORY_PASSWORD  its password
//
// This file: the shared LDAP plumbing (paths, connections, value types, error mapping).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Novell.Directory.Ldap;
using Novell.Directory.Ldap.Controls;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Zennotec.Common")]

namespace System.DirectoryServices
{
    /// <summary>An ADsPath: LDAP://host[:port]/DN, LDAP://DN (serverless) or GC://host[/DN].</summary>
    internal sealed class AdsPath
    {
        public string Scheme = "LDAP";
        public string Host;   // null: serverless, the current domain
        public int Port;      // 0: the scheme's default
        public string Dn = "";

        public static AdsPath Parse(string path)
        {
            var p = new AdsPath();
            if (string.IsNullOrEmpty(path)) return p;
            int i = path.IndexOf("://", StringComparison.Ordinal);
            if (i < 0) { p.Dn = path; return p; }
            p.Scheme = path.Substring(0, i).ToUpperInvariant();
            string rest = path.Substring(i + 3);
            int slash = rest.IndexOf('/');
            string host = null;
            if (slash >= 0 && rest.Substring(0, slash).IndexOf('=') < 0) { host = rest.Substring(0, slash); p.Dn = rest.Substring(slash + 1); }
            else if (slash < 0 && rest.IndexOf('=') < 0) host = rest;
            else p.Dn = rest;
            if (!string.IsNullOrEmpty(host))
            {
                int colon = host.LastIndexOf(':');
                if (colon > 0) { p.Port = int.Parse(host.Substring(colon + 1)); host = host.Substring(0, colon); }
                p.Host = host;
            }
            return p;
        }

        public AdsPath WithDn(string dn) => new AdsPath { Scheme = Scheme, Host = Host, Port = Port, Dn = dn };

        public override string ToString() =>
            Scheme + "://" + (Host == null ? "" : Host + (Port > 0 ? ":" + Port : "") + (Dn.Length > 0 ? "/" : "")) + Dn;
    }

    /// <summary>Where and as whom to connect.</summary>
    internal sealed class LdapTarget
    {
        public string Host;
        public int Port;
        public bool Ssl;
        public string User;
        public string Password;

        public static LdapTarget From(AdsPath path, string user, string password, AuthenticationTypes auth)
        {
            bool gc = path.Scheme == "GC";
            bool ssl = (auth & AuthenticationTypes.SecureSocketsLayer) != 0 || path.Port == 636 || path.Port == 3269;
            return new LdapTarget
            {
                Host = path.Host ?? Ldap.CurrentDomain,
                Port = path.Port > 0 ? path.Port : gc ? (ssl ? 3269 : 3268) : (ssl ? 636 : 389),
                Ssl = ssl,
                User = user ?? Ldap.DefaultUser,
                Password = user == null ? Ldap.DefaultPassword : password,
            };
        }
    }

    internal static class Ldap
    {
        public static string CurrentDomain => (Environment.GetEnvironmentVariable("USERDNSDOMAIN") ?? "").ToLowerInvariant();
        public static string DefaultUser => Environment.GetEnvironmentVariable("DIRECTORY_USER");
        public static string DefaultPassword => Environment.GetEnvironmentVariable("DIRECTORY_PASSWORD");

        public static string DomainToDn(string domain) => string.Join(",", domain.Split('.').Select(x => "DC=" + x));

        public static string DnToDomain(string dn) =>
            string.Join(".", SplitDn(dn).Where(r => r.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(r => r.Substring(3)));

        /// <summary>Opens a connection without binding; connection failures become LdapException.</summary>
        public static LdapConnection Open(string host, int port, bool ssl)
        {
            var c = new LdapConnection();
            if (ssl)
            {
                c.SecureSocketLayer = true;
                c.UserDefinedServerCertValidationDelegate += (cert, errors) => true;
            }
            try { c.Connect(host, port); }
            catch (LdapException) { throw; }
            catch (Exception e) { throw new LdapException(e.Message, LdapException.CONNECT_ERROR, null); }
            return c;
        }

        /// <summary>Runs one operation on a fresh, bound connection and closes it.</summary>
        public static T Run<T>(LdapTarget t, Func<LdapConnection, T> op)
        {
            LdapConnection c = null;
            try
            {
                c = Open(t.Host, t.Port, t.Ssl);
                c.Bind(3, BindName(c, t.User), t.Password ?? "");
                return op(c);
            }
            catch (LdapException e) { throw ComError(e); }
            finally { Close(c); }
        }

        /// <summary>
        /// Closes every LDAP connection the product opens (LdapPasswordModifier's too). Disconnect
        /// aborts a live reader thread and closes the socket under it, and either can end the whole
        /// process under Mono. Shutting the socket down first lets the reader end on end-of-stream
        /// and close the connection itself; Disconnect runs only once it has ended.
        /// </summary>
        public static void Close(LdapConnection c)
        {
            if (c == null) return;
            try
            {
                const System.Reflection.BindingFlags f = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                object conn = typeof(LdapConnection).GetField("conn", f)?.GetValue(c);
                var socket = conn?.GetType().GetField("socket", f)?.GetValue(conn) as System.Net.Sockets.TcpClient;
                var reader = conn?.GetType().GetField("reader", f)?.GetValue(conn) as System.Threading.Thread;
                var sock = socket?.Client ?? conn?.GetType().GetField("sock", f)?.GetValue(conn) as System.Net.Sockets.Socket;  // sock: TLS
                sock?.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                reader?.Join();
            }
            catch { }
            try { c.Disconnect(); } catch { }
        }

        /// <summary>AD takes DOMAIN\user, user@domain and DNs for a simple bind; a bare name gets the domain's UPN suffix.</summary>
        public static string BindName(LdapConnection c, string user)
        {
            if (string.IsNullOrEmpty(user) || user.IndexOfAny(new[] { '\\', '@', '=' }) >= 0) return user ?? "";
            var root = c.Read("", new[] { "defaultNamingContext" });
            return user + "@" + DnToDomain(root.getAttribute("defaultNamingContext").StringValue);
        }

        // ---- searching

        public static List<LdapEntry> Search(LdapConnection c, string baseDn, int scope, string filter, string[] attrs,
            int sizeLimit, int pageSize, string sortAttr)
        {
            var list = new List<LdapEntry>();
            // Windows' filter parser takes a negated item without its own parentheses,
            // "(!attr=value)"; Novell's takes only the RFC form "(!(attr=value))".
            filter = Regex.Replace(filter, @"\(!([^()]+)\)", "(!($1))");
            byte[] cookie = new byte[0];
            bool sorted = sortAttr == null;
            do
            {
                var cons = new LdapSearchConstraints { MaxResults = pageSize > 0 ? 0 : Math.Max(sizeLimit, 0), BatchSize = 0, ReferralFollowing = false };
                var controls = new List<LdapControl>();
                if (sortAttr != null) controls.Add(new LdapSortControl(new LdapSortKey(sortAttr), false));
                if (pageSize > 0) controls.Add(new LdapControl("1.2.840.113556.1.4.319", false, ToS(PagedValue(pageSize, cookie))));
                if (controls.Count > 0) cons.setControls(controls.ToArray());
                var res = c.Search(baseDn, scope, filter, attrs, false, cons);
                try
                {
                    while (res.hasMore() && !(sizeLimit > 0 && list.Count >= sizeLimit))
                    {
                        // Referral results are dropped rather than chased, while Windows'
                        // DirectorySearcher chases external referrals by default.
                        try { list.Add(res.next()); }
                        catch (LdapReferralException) { }
                    }
                }
                catch (LdapException e) when (e.ResultCode == LdapException.SIZE_LIMIT_EXCEEDED) { }
                cookie = null;
                foreach (var rc in res.ResponseControls ?? new LdapControl[0])
                {
                    if (rc.ID == "1.2.840.113556.1.4.319") cookie = PagedCookie(ToB(rc.getValue()));
                    if (rc is LdapSortResponse sr && sr.ResultCode == 0) sorted = true;
                }
            } while (pageSize > 0 && cookie != null && cookie.Length > 0 && !(sizeLimit > 0 && list.Count >= sizeLimit));
            if (!sorted)
                list = list.OrderBy(e => e.getAttribute(sortAttr)?.StringValue ?? "", StringComparer.OrdinalIgnoreCase).ToList();
            return list;
        }

        public static LdapEntry Read(LdapConnection c, string dn, string[] attrs)
        {
            var l = Search(c, dn, LdapConnection.SCOPE_BASE, "(objectClass=*)", attrs, 0, 0, null);
            return l.Count > 0 ? l[0] : null;
        }

        // BER for the paged-results control: SEQUENCE { INTEGER size, OCTET STRING cookie }
        static byte[] PagedValue(int size, byte[] cookie)
        {
            var i = new List<byte> { 0x02 };
            var n = new List<byte>();
            for (long v = size; ; v >>= 8) { n.Insert(0, (byte)v); if (v < 0x80 && v > -0x81) break; }
            i.AddRange(Len(n.Count)); i.AddRange(n);
            var o = new List<byte> { 0x04 }; o.AddRange(Len(cookie.Length)); o.AddRange(cookie);
            var s = new List<byte> { 0x30 }; s.AddRange(Len(i.Count + o.Count)); s.AddRange(i); s.AddRange(o);
            return s.ToArray();
        }

        static byte[] Len(int n) => n < 0x80 ? new[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };

        static byte[] PagedCookie(byte[] v)
        {
            int p = 0;
            ReadTl(v, ref p);                 // SEQUENCE
            int size = ReadTl(v, ref p);      // INTEGER, skipped
            p += size;
            int len = ReadTl(v, ref p);       // OCTET STRING
            return v.Skip(p).Take(len).ToArray();
        }

        static int ReadTl(byte[] v, ref int p)
        {
            p++;
            int len = v[p++];
            if (len >= 0x80) { int k = len & 0x7f; len = 0; while (k-- > 0) len = (len << 8) | v[p++]; }
            return len;
        }

        public static byte[] ToB(sbyte[] s) { var b = new byte[s.Length]; Buffer.BlockCopy(s, 0, b, 0, s.Length); return b; }
        public static sbyte[] ToS(byte[] b) { var s = new sbyte[b.Length]; Buffer.BlockCopy(b, 0, s, 0, b.Length); return s; }

        // ---- DNs

        /// <summary>Splits a DN at its unescaped commas.</summary>
        public static List<string> SplitDn(string dn)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\' && i + 1 < dn.Length) { sb.Append(dn[i]).Append(dn[++i]); continue; }
                if (dn[i] == ',') { parts.Add(sb.ToString().Trim()); sb.Clear(); continue; }
                sb.Append(dn[i]);
            }
            if (sb.Length > 0) parts.Add(sb.ToString().Trim());
            return parts;
        }

        public static string Rdn(string dn) { var p = SplitDn(dn); return p.Count > 0 ? p[0] : ""; }
        public static string ParentDn(string dn) { var p = SplitDn(dn); return string.Join(",", p.Skip(1)); }

        public static string EscapeFilter(string v)
        {
            var sb = new StringBuilder();
            foreach (char ch in v)
                switch (ch)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            return sb.ToString();
        }

        // ---- value types, from the attribute's syntax in the server's schema

        static readonly Dictionary<string, Dictionary<string, string>> schemas = new Dictionary<string, Dictionary<string, string>>();

        static Dictionary<string, string> Schema(LdapConnection c)
        {
            string key = c.Host.ToLowerInvariant();
            lock (schemas)
                if (schemas.TryGetValue(key, out var known)) return known;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var root = c.Read("", new[] { "subschemaSubentry" });
            var sub = c.Read(root.getAttribute("subschemaSubentry").StringValue, new[] { "attributeTypes" });
            var re = new Regex(@"NAME '([^']+)'.*?SYNTAX '?([0-9.]+)");
            foreach (string def in sub.getAttribute("attributeTypes").StringValueArray)
            {
                var m = re.Match(def);
                if (m.Success) map[m.Groups[1].Value] = m.Groups[2].Value;
            }
            lock (schemas) schemas[key] = map;
            return map;
        }

        /// <summary>An entry's attributes typed as Windows returns them: int, long, byte[], DateTime, bool or string.</summary>
        public static Dictionary<string, List<object>> Values(LdapConnection c, LdapEntry e)
        {
            var schema = Schema(c);
            var d = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
            foreach (LdapAttribute a in e.getAttributeSet())
            {
                schema.TryGetValue(a.Name, out string syntax);
                d[a.Name] = a.ByteValueArray.Select(v => Decode(syntax, ToB(v))).ToList();
            }
            return d;
        }

        static object Decode(string syntax, byte[] raw)
        {
            string s() => Encoding.UTF8.GetString(raw);
            switch (syntax)
            {
                case "1.3.6.1.4.1.1466.115.121.1.27": return unchecked((int)long.Parse(s(), CultureInfo.InvariantCulture));
                case "1.2.840.113556.1.4.906": return long.Parse(s(), CultureInfo.InvariantCulture);
                case "1.3.6.1.4.1.1466.115.121.1.7": return s().Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                case "1.3.6.1.4.1.1466.115.121.1.24":
                    return DateTime.SpecifyKind(DateTime.ParseExact(s().Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture), DateTimeKind.Utc);
                case "1.3.6.1.4.1.1466.115.121.1.53":
                    return DateTime.SpecifyKind(DateTime.ParseExact(s().Substring(0, 12), "yyMMddHHmmss", CultureInfo.InvariantCulture), DateTimeKind.Utc);
                case "1.3.6.1.4.1.1466.115.121.1.40":
                case "1.3.6.1.4.1.1466.115.121.1.5":
                case "1.2.840.113556.1.4.907":
                    return raw;
                default: return s();
            }
        }

        /// <summary>A .NET value as LDAP bytes.</summary>
        public static sbyte[] Encode(object v)
        {
            switch (v)
            {
                case byte[] b: return ToS(b);
                case string s: return ToS(Encoding.UTF8.GetBytes(s));
                case bool x: return Encode(x ? "TRUE" : "FALSE");
                case DateTime t: return Encode(t.ToUniversalTime().ToString("yyyyMMddHHmmss.0Z", CultureInfo.InvariantCulture));
                case Enum en: return Encode(Convert.ToInt64(en).ToString(CultureInfo.InvariantCulture));
                default: return Encode(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
        }

        public static LdapAttribute Attribute(string name, IEnumerable<object> values)
        {
            var a = new LdapAttribute(name);
            foreach (var v in values) a.addValue(Encode(v));
            return a;
        }

        // ---- errors as ADSI reports them

        public static DirectoryServicesCOMException ComError(LdapException e)
        {
            int hr; string msg;
            switch (e.ResultCode)
            {
                case LdapException.INVALID_CREDENTIALS: hr = unchecked((int)0x8007052E); msg = "The user name or password is incorrect."; break;
                case LdapException.CONNECT_ERROR:
                case LdapException.SERVER_DOWN: hr = unchecked((int)0x8007203A); msg = "The server is not operational."; break;
                case LdapException.NO_SUCH_OBJECT: hr = unchecked((int)0x80072030); msg = "There is no such object on the server."; break;
                case LdapException.INSUFFICIENT_ACCESS_RIGHTS: hr = unchecked((int)0x80070005); msg = "Access is denied."; break;
                case LdapException.CONSTRAINT_VIOLATION: hr = unchecked((int)0x8007202F); msg = "A constraint violation occurred."; break;
                case LdapException.UNWILLING_TO_PERFORM: hr = unchecked((int)0x80072035); msg = "The server is unwilling to process the request."; break;
                case LdapException.ENTRY_ALREADY_EXISTS: hr = unchecked((int)0x80071392); msg = "The object already exists."; break;
                // The project compares this text exactly, without a final period.
                case LdapException.NO_SUCH_ATTRIBUTE:
                case LdapException.UNDEFINED_ATTRIBUTE_TYPE: hr = unchecked((int)0x8007200A); msg = "The specified directory service attribute or value does not exist"; break;
                case LdapException.ATTRIBUTE_OR_VALUE_EXISTS: hr = unchecked((int)0x8007200D); msg = "The specified directory service attribute or value already exists."; break;
                case LdapException.OBJECT_CLASS_VIOLATION: hr = unchecked((int)0x80072014); msg = "The requested operation did not satisfy one or more constraints associated with the class of the object."; break;
                case LdapException.INVALID_ATTRIBUTE_SYNTAX: hr = unchecked((int)0x8007200B); msg = "The attribute syntax specified to the directory service is invalid."; break;
                // Every result code not listed here becomes this one HRESULT with the LDAP message
                // appended. On Windows, ADSI reports each LDAP error with its own mapped HRESULT
                // and message.
                default: hr = unchecked((int)0x80072020); msg = "An operations error occurred. " + e.Message; break;
            }
            return new DirectoryServicesCOMException(msg, hr, e.ResultCode, e.LdapErrorMessage, e);
        }
    }
}
