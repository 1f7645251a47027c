using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SelectOR
{
    /// <summary>Cliente del servidor de SelectOR (estilo PostgREST): entra con la cuenta de los ajustes
    /// (BackendUrl, User, Password) y llama a sus funciones con POST /rest/v1/rpc/&lt;fn&gt;.</summary>
    public static class Supa
    {
        static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        static string _url, _token;

        public static bool IsLoggedIn => _token != null;
        public static bool IsSuperadmin { get; private set; }

        /// <summary>Entra con la cuenta de los ajustes. Devuelve null o el error; si falla, queda fuera.</summary>
        public static async Task<string> SignInAsync(AppPrefs prefs)
        {
            _token = null; IsSuperadmin = false;
            _url = prefs.BackendUrl?.TrimEnd('/');
            if (string.IsNullOrEmpty(_url) || string.IsNullOrEmpty(prefs.User)) return I18n.T("No hay cuenta en los ajustes.");
            var (json, err) = await PostAsync("/auth/v1/token?grant_type=password", new { username = prefs.User, password = prefs.Password });
            if (err != null) return err;
            try
            {
                using var doc = JsonDocument.Parse(json);
                IsSuperadmin = doc.RootElement.TryGetProperty("superadmin", out var s) && s.ValueKind == JsonValueKind.True;
                _token = doc.RootElement.GetProperty("access_token").GetString();
                return null;
            }
            catch (Exception ex) { IsSuperadmin = false; return ex.Message; }
        }

        /// <summary>Llama a la función fn con los argumentos (JSON). Devuelve (cuerpo, null) o (null, error);
        /// el error lleva el código del servidor (PGRST202 = no existe la función).</summary>
        public static Task<(string Json, string Error)> RpcAsync(string fn, object args)
            => IsLoggedIn ? PostAsync("/rest/v1/rpc/" + fn, args ?? new { })
                          : Task.FromResult<(string, string)>((null, I18n.T("No has entrado con tu cuenta.")));

        static async Task<(string Json, string Error)> PostAsync(string path, object args)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, _url + path) { Content = new StringContent(JsonSerializer.Serialize(args), Encoding.UTF8, "application/json") };
                if (_token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                using var res = await _http.SendAsync(req);
                var body = await res.Content.ReadAsStringAsync();
                if (res.IsSuccessStatusCode) return (body, null);
                try
                {
                    // {"code":"PGRST202","message":"Could not find the function ..."} -> "mensaje (código)"
                    using var doc = JsonDocument.Parse(body);
                    var r = doc.RootElement;
                    return (null, r.GetProperty("message").GetString() + (r.TryGetProperty("code", out var c) ? " (" + c + ")" : ""));
                }
                catch { return (null, string.IsNullOrWhiteSpace(body) ? (int)res.StatusCode + " " + res.ReasonPhrase : body); }
            }
            catch (Exception ex) { return (null, ex.Message); }
        }
    }
}
