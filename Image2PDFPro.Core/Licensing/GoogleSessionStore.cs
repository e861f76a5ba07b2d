/*
 * Keeps one Firebase refresh token on disk, encrypted with DPAPI for the current Windows user
 * under a fixed entropy value. Save writes the JSON array [project, normalized email, token] to a
 * temporary file, then moves it over the real one. Load hands back the token only when the project
 * and the normalized email both match. There is a single file, so saving for another account
 * replaces the previous session.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Image2PDFPro.Core.Licensing;
public sealed class GoogleSessionStore{
 private static readonly byte[] Entropy=SHA256.HashData(Encoding.UTF8.GetBytes("Image2PDF Google checkout session v1"));
 private readonly string _path;public GoogleSessionStore(string? root=null){root??=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Image2PDF Pro","Licensing");Directory.CreateDirectory(root);_path=Path.Combine(root,"google-session.dat");}
 public void Save(string project,string email,string refreshToken){if(!EmailAddress.TryNormalize(email,out var normalized)||string.IsNullOrWhiteSpace(refreshToken)||refreshToken.Length>8192)throw new InvalidOperationException("Invalid Google session.");var plain=JsonSerializer.SerializeToUtf8Bytes(new[]{project,normalized,refreshToken});try{var encrypted=ProtectedData.Protect(plain,Entropy,DataProtectionScope.CurrentUser);File.WriteAllBytes(_path+".tmp",encrypted);File.Move(_path+".tmp",_path,true);}finally{CryptographicOperations.ZeroMemory(plain);}}
 /// <summary>
 /// The catch-all turns a missing file, failed decryption or malformed JSON into null, which
 /// RestoreAsync treats as no saved session. The decrypted bytes are zeroed either way.
 /// </summary>
 public string? Load(string project,string email){try{if(!EmailAddress.TryNormalize(email,out var normalized))return null;var plain=ProtectedData.Unprotect(File.ReadAllBytes(_path),Entropy,DataProtectionScope.CurrentUser);try{var values=JsonSerializer.Deserialize<string[]>(plain);return values is [var stored,var storedEmail,var token]&&stored==project&&storedEmail==normalized?token:null;}finally{CryptographicOperations.ZeroMemory(plain);}}catch{return null;}}
 public void Clear(){if(File.Exists(_path))File.Delete(_path);}
}
