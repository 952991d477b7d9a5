/*
 * Wraps the website's JSON account API behind one HttpClient that shares a cookie container and a
 * CSRF token across every call. Each public operation goes through Request, which attaches the
 * token, maps HTTP failures to exceptions carrying user-facing messages, caps the body size and
 * returns a parsed JsonDocument. Login and RecoveryCaptcha must run first because they fetch the
 * token from "session". Charges opened by CreatePix are remembered so that PixStatus accepts only
 * those orders. The session can be exported as JSON and later imported by an instance with the
 * same endpoint.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Velneria;
/// <summary>Cliente HTTPS da API do site.</summary>
public sealed class AccountApi : IDisposable
{
    public sealed record SessionCookie(string Name, string Value, string Path, bool Secure, bool HttpOnly, DateTime Expires);
    /// <summary>
    /// Holds the exported form of the session, and ImportSession rejects it when Origin differs
    /// from this instance's endpoint or SavedAt is more than 30 minutes old.
    /// </summary>
    public sealed record SavedSession(string Origin, string Csrf, List<SessionCookie> Cookies, DateTimeOffset SavedAt);
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    /// <summary>
    /// PixCode holds the QR code text of the most recent CreatePix call until Logout or Dispose
    /// clears it.
    /// </summary>
    private readonly HttpClient http; public string? PixCode{get;private set;}
    private readonly CookieContainer cookies=new(); private readonly Uri endpoint; private string? csrf;
    /// <summary>
    /// Holds the order ids created through this instance, which PixStatus checks against.
    /// </summary>
    private readonly HashSet<long> pixOrders=new();

    public AccountApi(string baseUrl,HttpMessageHandler? handler=null)
    {
        endpoint=Security.Https(baseUrl.TrimEnd('/')+"/");
        if(!string.IsNullOrEmpty(endpoint.Query)||!string.IsNullOrEmpty(endpoint.Fragment))
            throw new ArgumentException("URL da API inválida.");
        // A handler passed in by the caller is used as given, so only the default handler is wired
        // to the cookies field.
        handler??=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=true,CookieContainer=cookies};
        http=new(handler){Timeout=TimeSpan.FromSeconds(40)};
        http.DefaultRequestHeaders.Add("X-Requested-With","XMLHttpRequest"); http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    /// <summary>
    /// Sends one API call with the current CSRF token and returns the parsed body, which the caller
    /// must dispose.
    /// </summary>
    private async Task<JsonDocument> Request(string path,HttpMethod method,Dictionary<string,string>? fields=null)
    {
        using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(40));
        using var message=new HttpRequestMessage(method,new Uri(endpoint,path));
        if(fields!=null)message.Content=new FormUrlEncodedContent(fields); if(csrf!=null)message.Headers.Add("X-CSRF-Token",csrf);
        HttpResponseMessage response;
        // ResponseHeadersRead returns once the headers arrive, so the body can be read in chunks
        // below and stopped at the size cap.
        try{response=await http.SendAsync(message,HttpCompletionOption.ResponseHeadersRead,deadline.Token);}
        catch(HttpRequestException){throw new IOException("Não foi possível conectar ao site MU Velneria.");}
        catch(TaskCanceledException){throw new IOException("O site demorou para responder. Tente novamente.");}
        using(response)
        {
            if(response.StatusCode==HttpStatusCode.Unauthorized)throw new UnauthorizedAccessException("Login/senha inválidos ou sessão expirada. Entre novamente.");
            if(response.StatusCode==(HttpStatusCode)429)throw new IOException("Muitas tentativas. Aguarde alguns minutos.");
            if(!response.IsSuccessStatusCode)
            {
                // For these statuses, a JSON "message" of at most 300 characters is raised as an
                // ArgumentException; the catch below handles only JsonException, so that exception
                // propagates, and any other case ends in the generic IOException.
                if(response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict or (HttpStatusCode)422)
                    try
                    {
                        var error=await response.Content.ReadFromJsonAsync<JsonElement>();
                        if(error.TryGetProperty("message",out var detail) && detail.GetString() is {} text && !string.IsNullOrWhiteSpace(text) && text.Length<=300)
                            throw new ArgumentException(text);
                    }catch(JsonException){}
                throw new IOException("A API do site não está disponível ou ainda não foi publicada.");
            }
            // Only the media type is compared, so a charset parameter is allowed, but anything
            // other than application/json, such as an HTML page, is refused.
            if(response.Content.Headers.ContentType?.MediaType!="application/json")
                throw new IOException("O site ainda não está respondendo com a API do launcher.");
            using Stream body=await response.Content.ReadAsStreamAsync(deadline.Token);
            using MemoryStream bytes=new();
            var buffer=new byte[8192]; int read;
            while((read=await body.ReadAsync(buffer,deadline.Token))>0)
            {
                // Stops before the buffer grows past 2097152 bytes, so an oversized body fails
                // before it is parsed.
                if(bytes.Length+read>2097152)throw new IOException("Resposta da API excedeu o limite.");
                bytes.Write(buffer,0,read);
            }
            try
            {
                return JsonDocument.Parse(bytes.ToArray());
            }
            catch(JsonException){throw new IOException("Resposta inválida da API do site.");}
        }
    }

    /// <summary>Exporta somente cookies da origem da API confiável.</summary>
    public string ExportSession()
    {
        if(string.IsNullOrEmpty(csrf))throw new IOException("Sessão ausente.");
        // Exports only the cookies the container would send to the endpoint URI. It uses default
        // serializer options, which match the plain Deserialize call in ImportSession.
        var saved=new SavedSession(endpoint.AbsoluteUri,csrf,cookies.GetCookies(endpoint).Cast<Cookie>().Select(c=>new SessionCookie(c.Name,c.Value,c.Path,c.Secure,c.HttpOnly,c.Expires)).ToList(),DateTimeOffset.UtcNow);
        return JsonSerializer.Serialize(saved);
    }
    public void ImportSession(string json)
    {
        if(json.Length>64000)throw new IOException("Sessão inválida.");
        var saved=JsonSerializer.Deserialize<SavedSession>(json)??throw new IOException("Sessão inválida.");
        // Example: a session saved 31 minutes earlier, or one with 31 cookies, is rejected here
        // before any state changes.
        if(saved.Origin!=endpoint.AbsoluteUri||saved.Cookies.Count>30||saved.Csrf.Length>4096||DateTimeOffset.UtcNow-saved.SavedAt>TimeSpan.FromMinutes(30))
            throw new IOException("Sessão expirada.");
        // A default Expires is left unset, so the restored cookie stays without a stored expiry.
        csrf=saved.Csrf; foreach(var value in saved.Cookies){var c=new Cookie(value.Name,value.Value,value.Path){Secure=value.Secure,HttpOnly=value.HttpOnly}; if(value.Expires!=default)c.Expires=value.Expires; cookies.Add(endpoint,c);}
    }

    public async Task<string> RecoveryCaptcha()
    {
        // Gets a fresh CSRF token first, so the captcha and the later Recover call run in the same
        // cookie session.
        using var session=await Request("session",HttpMethod.Get);csrf=session.RootElement.GetProperty("csrf").GetString();
        if(string.IsNullOrEmpty(csrf))throw new IOException("Sessão de recuperação indisponível.");
        // The leading slash resolves the captcha path against the host root, not against the
        // endpoint's path. This call bypasses Request and has its own 15-second deadline.
        using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(15));using var response=await http.GetAsync(new Uri(endpoint,"/captcha/200/70"),HttpCompletionOption.ResponseHeadersRead,deadline.Token);
        response.EnsureSuccessStatusCode();var mime=response.Content.Headers.ContentType?.MediaType;if(mime is not ("image/png"or"image/jpeg"))throw new IOException("Imagem de segurança indisponível.");
        using var stream=await response.Content.ReadAsStreamAsync(deadline.Token);using var bytes=new MemoryStream();var buffer=new byte[4096];int read;
        while((read=await stream.ReadAsync(buffer,deadline.Token))>0){if(bytes.Length+read>256000)throw new IOException("Imagem de segurança inválida.");bytes.Write(buffer,0,read);}
        // Returns a data URI that embeds images of at most 256000 bytes directly.
        return "data:"+mime+";base64,"+Convert.ToBase64String(bytes.ToArray());
    }
    public async Task<string> Recover(string username,string email,string captcha)
    {
        // These length checks reject only empty or oversized input; the server checks the content.
        if(username.Length is<1 or>10 || email.Length is<3 or>254 || captcha.Length is<1 or>32)throw new ArgumentException("Preencha os dados de recuperação.");
        using var response=await Request("recover",HttpMethod.Post,new(){["username"]=username,["email"]=email,["captcha"]=captcha});
        return response.RootElement.GetProperty("message").GetString()??"Solicitação recebida.";
    }

    public async Task<PlayerProfile> Login(string username,string password)
    {
        if(username.Length is < 1 or > 10 || !username.All(c=>char.IsAsciiLetterOrDigit(c) || c is '-' or '_') || password.Length is < 1 or > 128)
            throw new ArgumentException("Informe um login válido e sua senha.");
        using (var session=await Request("session",HttpMethod.Get))
        {
            csrf=session.RootElement.GetProperty("csrf").GetString();
            if(string.IsNullOrEmpty(csrf))throw new IOException("O site não iniciou uma sessão segura.");
        }
        using (var login=await Request("login",HttpMethod.Post,new(){["username"]=username,["password"]=password}))
        {
            // The token from the login response replaces the pre-login one, and later requests
            // send this new value.
            csrf=login.RootElement.GetProperty("csrf").GetString();
        }
        return await Profile();
    }
    public async Task<PlayerProfile> Profile()
    {
        using var response=await Request("me",HttpMethod.Get);
        // Web defaults make property matching camelCase and case-insensitive.
        return response.RootElement.Deserialize<PlayerProfile>(Json)??throw new IOException("Perfil inválido.");
    }
    public async Task<JsonElement> WalletProfile()
    {
        using var response=await Request("wallet/profile",HttpMethod.Get);
        // Clone keeps the element usable after the using statement disposes the document.
        return response.RootElement.Clone();
    }

    public async Task<JsonElement> CreatePix(string amount,string intent,string cpf,string birthdate,string phone,bool acceptBilling)
    {
        // The intent must be a hyphenated GUID in the 8-4-4-4-12 form. The other fields are only
        // length-limited, and acceptBilling is sent as "1" or "0".
        if(!Guid.TryParseExact(intent,"D",out _)||amount.Length>12||cpf.Length>20||birthdate.Length>10||phone.Length>24)throw new ArgumentException("Dados de cobrança inválidos.");
        using var response=await Request("wallet/create",HttpMethod.Post,new(){["amount"]=amount,["intent"]=intent,["cpf"]=cpf,["birthdate"]=birthdate,["phone"]=phone,["acceptBilling"]=acceptBilling?"1":"0"});
        var root=response.RootElement;var order=root.GetProperty("orderId").GetInt64();var code=root.GetProperty("qrCode").GetString();
        if(order<1||string.IsNullOrWhiteSpace(code)||code.Length>8192)throw new IOException("Resposta de cobrança inválida.");
        // Adding an order id that is already in the set leaves it unchanged.
        pixOrders.Add(order);PixCode=code;
        return root.Clone();
    }
    public async Task<JsonElement> PixStatus(long order)
    {
        // An order id not created by CreatePix on this instance, or one created before a Logout,
        // is refused without a request.
        if(!pixOrders.Contains(order))throw new ArgumentException("Pedido não gerado nesta sessão.");
        using var response=await Request("wallet/status?order="+order,HttpMethod.Get);
        return response.RootElement.Clone();
    }
    public async Task Logout()
    {
        // The finally block clears local state even when the logout request throws.
        try{using var response=await Request("logout",HttpMethod.Post,new());}
        finally{csrf=null;PixCode=null;pixOrders.Clear();}
    }
    /// <summary>
    /// Clears the charge state before releasing the HttpClient.
    /// </summary>
    public void Dispose(){PixCode=null;pixOrders.Clear();http.Dispose();}
}
