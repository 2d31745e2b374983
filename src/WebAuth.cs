using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Web.Script.Serialization;
namespace _dormeNo {
internal sealed class WebAuth {
readonly object gate = new object();
readonly HashSet<string> tokens = new HashSet<string>(StringComparer.Ordinal);
/// <summary>True when a non-empty password hash and salt are both present.</summary>
public bool Required {
get { return ConfigStore.Instance.Read(c => !String.IsNullOrEmpty(c.PasswordHash) && !String.IsNullOrEmpty(c.PasswordSalt)); }
}
/// <summary>Compose the stored hash of a salt and plaintext password.</summary>
public static string ComposeHash(string salt, string password) { return Hashing.Sha256String(salt + "|" + password); }
public void SetPassword(string plain) {
if (String.IsNullOrEmpty(plain)) {
// An empty or null password clears both fields, which turns Required off and lets every request
// in.
ConfigStore.Instance.Mutate(c => { c.PasswordSalt = ""; c.PasswordHash = ""; });
RevokeAll(); return;
}
string salt = Hashing.RandomHex(16);
string hash = ComposeHash(salt, plain);
ConfigStore.Instance.Mutate(c => { c.PasswordSalt = salt; c.PasswordHash = hash; });
// Tokens issued under the old password are dropped.
RevokeAll();
}
public bool Verify(string password) {
// With no password set, any input, even null, is accepted.
if (!Required) return true;
if (password == null) return false;
string salt = ConfigStore.Instance.Read(c => c.PasswordSalt);
string hash = ConfigStore.Instance.Read(c => c.PasswordHash);
string second = ComposeHash(salt, password);
// Case is ignored, so a stored hash in upper- or lower-case hex still matches.
return String.Equals(second, hash, StringComparison.OrdinalIgnoreCase);
}
public string IssueToken() {
string tok = Hashing.RandomHex(24);
lock (gate) { tokens.Add(tok); }
return tok;
}
public bool IsValid(string token) {
if (!Required) return true;
if (String.IsNullOrEmpty(token)) return false;
lock (gate) { return tokens.Contains(token); }
}
public void RevokeAll() { lock (gate) { tokens.Clear(); } }
}
}
