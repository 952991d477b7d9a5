/*
 * Downloads one ranking page as JSON. It rejects unknown categories or periods, oversized bodies
 * and malformed names, and remembers each returned name along with whether it is a guild. Profile
 * only builds links for names from the latest Load, relative to the base address Load stored, so
 * Load must run first.
 */
using System.Text.Json;
namespace Velneria;
public sealed class RankingClient:IDisposable{
readonly HttpClient http;readonly Dictionary<string,bool> profiles=[];Uri?api;
/// <summary>
/// Redirects and cookies stay off unless the caller supplies its own handler.
/// </summary>
public RankingClient(HttpMessageHandler? handler=null){http=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false});}
public async Task<JsonElement>Load(string apiBase,string type,string period,CancellationToken ct){
string[] types=["level","resets","master-reset","pk","guild","pvp","bc","ds"];string[] periods=["general","daily","weekly","monthly","last-week"];if(!types.Contains(type)||!periods.Contains(period))throw new ArgumentException("Ranking inválido.");
api=Security.Https(apiBase.TrimEnd('/')+"/");using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(15));
using var response=await http.GetAsync(new Uri(api,$"ranking?type={type}&period={period}"),HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();
if(response.Content.Headers.ContentType?.MediaType!="application/json")throw new IOException("Resposta inválida.");
// The body is copied in 8 KB chunks and aborted once it would pass 1,048,576 bytes.
using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);using var bytes=new MemoryStream();var read=new byte[8192];int count;while((count=await stream.ReadAsync(read,timeout.Token))>0){if(bytes.Length+count>1048576)throw new IOException("Ranking excedeu o limite.");bytes.Write(read,0,count);}
// The name table is cleared here, so if the loop below throws, it keeps only the names read before
// the failing row.
using var document=JsonDocument.Parse(bytes.ToArray());var rows=document.RootElement.GetProperty("rows");if(rows.GetArrayLength()>100)throw new IOException("Ranking inválido.");var guild=document.RootElement.GetProperty("type").GetString()=="guild";ct.ThrowIfCancellationRequested();profiles.Clear();
foreach(var row in rows.EnumerateArray()){var name=row.GetProperty("name").GetString()??"";if(name.Length<1||name.Length>64||name.IndexOfAny(['/','\\','?','#',':'])>=0||name.Any(char.IsControl))throw new IOException("Nome inválido.");profiles[name]=guild;}
return document.RootElement.Clone();}
public Uri Profile(string name){if(api is null||!profiles.TryGetValue(name,out bool guild))throw new ArgumentException("Perfil não carregado.");return new Uri(api,$"../perfil/{(guild?"guild/":"character/")}{Uri.EscapeDataString(name)}");}
public void Dispose()=>http.Dispose();
}
