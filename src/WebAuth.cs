using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
namespace _dormeNo {
internal sealed class WebAuth {
readonly object gate = new object();
readonly HashSet<string> tokens = new HashSet<string>(StringComparer.Ordinal);
/// <summary>True when a non-empty password hash and salt are both present.</summary>
public bool Required {
get { return ConfigStore.Instance.Read(c => !String.IsNullOrEmpty(c.PasswordHash) && !String.IsNullOrEmpty(c.PasswordSalt)); }
}
/// <summary>Compose the stored hash of a salt and plaintext password: PBKDF2 with HMAC-SHA256 and 100,000 rounds, as 64 lower-case hex digits.</summary>
public static string ComposeHash(string salt, string password) {
using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt), 100000, HashAlgorithmName.SHA256)) return Hashing.Hex(kdf.GetBytes(32));
}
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
string computed = ComposeHash(salt, password);
// Case is ignored, so a stored hash in upper- or lower-case hex still matches.
if (String.Equals(computed, hash, StringComparison.OrdinalIgnoreCase)) return true;
// A hash saved in the older form, one SHA-256 of salt|password, still matches, and is then
// replaced by the stretched one.
if (!String.Equals(Hashing.Sha256String(salt + "|" + password), hash, StringComparison.OrdinalIgnoreCase)) return false;
ConfigStore.Instance.Mutate(c => c.PasswordHash = computed);
return true;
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
