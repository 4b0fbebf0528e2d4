/*
 * Holds the launcher's shared core: interface translation, the launcher feed, and the data types
 * used by updates. Language translates English interface strings by exact lookup in a two-column
 * table, with a prefix fallback, and stores the chosen code as plain text in a file.
 * FeedClient.Load downloads the feed into memory with a byte cap and hands the text to Parse.
 * Parse deserializes it into the feed classes and checks every field it relies on. A bad news or
 * calendar entry rejects the whole feed, while a bad boosted entry, image or frame set is only
 * cleared. Calendar helpers treat server time as a fixed UTC-3 offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Brarero
{
    /// <summary>
    /// Stateless translation helpers; callers pass a language code of "en", "pt" or "es",
    /// preferably one already passed through Normalize.
    /// </summary>
    public static class Language
    {
        /// <summary>
        /// Keys must match the English source text exactly, including punctuation and line breaks;
        /// each array holds the Portuguese text at index 0 and the Spanish text at index 1.
        /// </summary>
        static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>
        {
            { "Close", new[] { "Fechar", "Cerrar" } },
            { "BOOSTED CREATURE", new[] { "CRIATURA BOOSTADA", "CRIATURA POTENCIADA" } },
            { "BOOSTED BOSS", new[] { "BOSS BOOSTADO", "BOSS POTENCIADO" } },
            { "Selection unavailable", new[] { "Seleção indisponível", "Selección no disponible" } },
            { "NEWS & UPDATES", new[] { "NOTÍCIAS", "NOTICIAS" } },
            { "EVENT CALENDAR", new[] { "CALENDÁRIO", "CALENDARIO" } },
            { "LATEST UPDATES", new[] { "ÚLTIMAS NOVIDADES", "ÚLTIMAS NOVEDADES" } },
            { "Official news", new[] { "Notícias oficiais", "Noticias oficiales" } },
            { "Welcome to Brarero", new[] { "Bem-vindo ao Brarero", "Bienvenido a Brarero" } },
            { "Loading official news and updates...", new[] { "Carregando notícias e atualizações...", "Cargando noticias y actualizaciones..." } },
            { "No updates have been published yet.", new[] { "Nenhuma atualização publicada ainda.", "Todavía no hay actualizaciones publicadas." } },
            { "READ MORE", new[] { "LER MAIS", "LEER MÁS" } },
            { "WEBSITE", new[] { "SITE", "SITIO WEB" } },
            { "COINS", new[] { "COINS", "COINS" } },
            { "Client source code", new[] { "Código-fonte do cliente", "Código fuente del cliente" } },
            { "Download the source code for this version of the Brarero client.", new[] { "Baixe o código-fonte desta versão do cliente Brarero.", "Descarga el código fuente de esta versión del cliente Brarero." } },
            { "Developed by Alex Morgan", new[] { "Desenvolvido por Alex Morgan", "Desarrollado por Alex Morgan" } },
            { "Select a date for event details. All times use BRT (UTC-3).", new[] { "Selecione uma data para ver os eventos. Horário de Brasília (UTC-3).", "Selecciona una fecha para ver los eventos. Horario BRT (UTC-3)." } },
            { "No events scheduled.", new[] { "Nenhum evento agendado.", "No hay eventos programados." } },
            { "CONNECTING TO BRARERO...", new[] { "CONECTANDO AO BRARERO...", "CONECTANDO CON BRARERO..." } },
            { "PLAYERS ONLINE", new[] { "JOGADORES ONLINE", "JUGADORES EN LÍNEA" } },
            { "ONLINE COUNT UNAVAILABLE", new[] { "CONTAGEM ONLINE INDISPONÍVEL", "RECUENTO EN LÍNEA NO DISPONIBLE" } },
            { "NEWS TEMPORARILY UNAVAILABLE", new[] { "NOTÍCIAS TEMPORARIAMENTE INDISPONÍVEIS", "NOTICIAS TEMPORALMENTE NO DISPONIBLES" } },
            { "Visit brarero.example for the latest news. This panel reconnects automatically.", new[] { "Veja as novidades em brarero.example. Este painel reconecta automaticamente.", "Visita brarero.example para ver las novedades. Este panel se reconecta automáticamente." } },
            { "Original in English", new[] { "Original em inglês", "Original en inglés" } },
            { "Preparing automatic updates...", new[] { "Preparando atualizações automáticas...", "Preparando actualizaciones automáticas..." } },
            { "Checking launcher updates...", new[] { "Verificando atualizações do launcher...", "Buscando actualizaciones del launcher..." } },
            { "Downloading the new launcher...", new[] { "Baixando o novo launcher...", "Descargando el nuevo launcher..." } },
            { "Launcher verified. Restarting automatically...", new[] { "Launcher verificado. Reiniciando automaticamente...", "Launcher verificado. Reiniciando automáticamente..." } },
            { "Checking the latest Brarero release...", new[] { "Verificando a versão mais recente do Brarero...", "Buscando la versión más reciente de Brarero..." } },
            { "Installing verified files...", new[] { "Instalando arquivos verificados...", "Instalando archivos verificados..." } },
            { "Up to date. Ready to play.", new[] { "Atualizado. Pronto para jogar.", "Actualizado. Listo para jugar." } },
            { "All files verified. Ready to play.", new[] { "Todos os arquivos verificados. Pronto para jogar.", "Todos los archivos verificados. Listo para jugar." } },
            { "Update could not finish. Select RETRY.", new[] { "Não foi possível concluir. Selecione REPETIR.", "No se pudo completar. Selecciona REINTENTAR." } },
            { "Waiting for the game to close...", new[] { "Aguardando o jogo fechar...", "Esperando a que se cierre el juego..." } },
            { "Close all game windows, including the login screen. The update will resume automatically.", new[] { "Feche todas as janelas do jogo, inclusive o login. A atualização continuará automaticamente.", "Cierra todas las ventanas del juego, incluido el inicio de sesión. La actualización continuará automáticamente." } },
            { "Unable to restart the launcher.", new[] { "Não foi possível reiniciar o launcher.", "No se pudo reiniciar el launcher." } },
            { "UPDATING", new[] { "ATUALIZANDO", "ACTUALIZANDO" } },
            { "PLAY", new[] { "JOGAR", "JUGAR" } },
            { "RETRY", new[] { "REPETIR", "REINTENTAR" } },
            { "CONNECTING...", new[] { "CONECTANDO...", "CONECTANDO..." } },
            { "Unable to load news and events. Select RETRY to reconnect.", new[] { "Não foi possível carregar notícias e eventos. Selecione REPETIR para reconectar.", "No se pudieron cargar noticias y eventos. Selecciona REINTENTAR para reconectar." } },
            { "Unable to load events. Select RETRY to reconnect.", new[] { "Não foi possível carregar os eventos. Selecione REPETIR para reconectar.", "No se pudieron cargar los eventos. Selecciona REINTENTAR para reconectar." } },
            { "Showing previously loaded events. Select RETRY to refresh.", new[] { "Mostrando os eventos carregados anteriormente. Selecione REPETIR para atualizar.", "Mostrando los eventos cargados anteriormente. Selecciona REINTENTAR para actualizar." } },
            { "Please wait until the update finishes before closing the launcher.", new[] { "Aguarde a atualização terminar antes de fechar o launcher.", "Espera a que termine la actualización antes de cerrar el launcher." } },
            { "Updating", new[] { "Atualizando", "Actualizando" } },
            { "The update could not finish. Your previous launcher has been restored.\nPlease try again later or download the launcher from brarero.example.", new[] { "Não foi possível concluir a atualização. O launcher anterior foi restaurado.\nTente mais tarde ou baixe o launcher em brarero.example.", "No se pudo completar la actualización. Se restauró el launcher anterior.\nInténtalo más tarde o descarga el launcher desde brarero.example." } },
            { "Launcher recovered", new[] { "Launcher recuperado", "Launcher recuperado" } },
            { "Unable to open link", new[] { "Não foi possível abrir o link", "No se pudo abrir el enlace" } },
            { "Do you already have the Brarero client installed?\n\nYes: select its folder.\nNo: install in your local application folder.", new[] { "Você já tem o cliente do Brarero instalado?\n\nSim: selecione a pasta dele.\nNão: instale na pasta local de aplicativos.", "¿Ya tienes instalado el cliente de Brarero?\n\nSí: selecciona su carpeta.\nNo: instálalo en la carpeta local de aplicaciones." } },
            { "Brarero installation", new[] { "Instalação do Brarero", "Instalación de Brarero" } },
            { "Select your Brarero client folder", new[] { "Selecione a pasta do cliente Brarero", "Selecciona la carpeta del cliente Brarero" } },
            { "STARTING", new[] { "ABRINDO", "ABRIENDO" } },
            { "Waiting for the game window...", new[] { "Aguardando a janela do jogo...", "Esperando la ventana del juego..." } },
            { "The client is running but its window has not appeared.", new[] { "O cliente está em execução, mas a janela ainda não apareceu.", "El cliente se está ejecutando, pero la ventana todavía no apareció." } },
            { "Startup log:", new[] { "Registro de abertura:", "Registro de inicio:" } },
            { "Unable to start Brarero", new[] { "Não foi possível iniciar o Brarero", "No se pudo iniciar Brarero" } },
            { "Join the Brarero community", new[] { "Entre na comunidade do Brarero", "Únete a la comunidad de Brarero" } }
        };
        /// <summary>
        /// Any value other than "pt" or "es", including null or different casing such as "PT",
        /// becomes "en".
        /// </summary>
        public static string Normalize(string value) { return value == "pt" || value == "es" ? value : "en"; }
        /// <summary>
        /// Maps the code to a specific regional culture, and anything unrecognized gets en-US, so
        /// the lookup never receives an unknown name.
        /// </summary>
        public static CultureInfo Culture(string lang) { return CultureInfo.GetCultureInfo(lang == "pt" ? "pt-BR" : lang == "es" ? "es-ES" : "en-US"); }
        /// <summary>
        /// Returns the input unchanged for null text or English. For other codes, an exact table
        /// match comes first, then the generic "Checking "/"Updating " prefixes, and finally the
        /// untranslated English text.
        /// </summary>
        public static string T(string lang, string text)
        {
            if (text == null || lang == "en") return text;
            string[] translated;
            // Any code other than "pt" selects the Spanish column, so an unnormalized value such
            // as "fr" shows Spanish.
            if (Words.TryGetValue(text, out translated)) return translated[lang == "pt" ? 0 : 1];
            // Runs only after the exact lookup fails, so table entries starting with "Checking "
            // keep their full translation. Both prefixes are 9 characters: "Checking foo.dll"
            // becomes "Verificando foo.dll". Portuguese and Spanish share this word.
            if (text.StartsWith("Checking ")) return "Verificando " + text.Substring(9);
            // Same prefix rule as above. "Updating" alone, with no trailing space, is matched by
            // the table instead.
            if (text.StartsWith("Updating ")) return (lang == "pt" ? "Atualizando " : "Actualizando ") + text.Substring(9);
            return text;
        }
        /// <summary>
        /// A missing, unreadable or unrecognized file falls back to "en"; surrounding whitespace
        /// and newlines are trimmed before the check.
        /// </summary>
        public static string Load(string path)
        {
            try { return Normalize(File.ReadAllText(path).Trim()); } catch { return "en"; }
        }
        /// <summary>
        /// Creates the parent directory first so the first save succeeds on a fresh install. Only a
        /// normalized code is written, so Load reads back the same value.
        /// </summary>
        public static void Save(string path, string lang)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Normalize(lang));
        }
    }

    // News and live event feed.
    public class NewsTranslation { public string title; public string body; }
    /// <summary>
    /// Translations are keyed by "en", "pt" or "es". Parse checks their titles and bodies, but not
    /// the date or url here; url is meant to go through NewsUrl.
    /// </summary>
    public class NewsPost { public string title; public string date; public string body; public string url; public Dictionary<string, NewsTranslation> translations; }
    /// <summary>
    /// start and end are compared with Unix seconds in Overlaps, and Parse requires end to be
    /// strictly greater than start, even for instant events.
    /// </summary>
    public class CalendarEvent
    {
        public string id, name, description, category, startDate, endDate, startText, endText;
        public long start, end;
        public bool instant;
    }
    /// <summary>
    /// image and each frame are base64 PNG data. ValidateBoost clears them individually when they
    /// fail its checks, but keeps the entry.
    /// </summary>
    public class BoostedEntry { public int id; public string name; public string image; public string[] frames; public long resetAt; }
    public class DailyBoosts { public BoostedEntry creature, boss; }
    public class LauncherFeed
    {
        public DailyBoosts boosted;
        public int schema;
        public long generated;
        /// <summary>
        /// Nullable, so a feed without an online count leaves it null instead of zero.
        /// </summary>
        public int? online;
        public NewsPost[] news;
        public CalendarEvent[] events;
    }

    /// <summary>
    /// Stateless apart from the process-wide TLS setting made in Load.
    /// </summary>
    public static class FeedClient
    {
        /// <summary>
        /// Throws InvalidDataException on the first violation rather than returning a partial feed.
        /// The only exception is boosted data, which is cleaned in place.
        /// </summary>
        public static LauncherFeed Parse(string text)
        {
            // The limit is 512 KiB of UTF-8 bytes, matching the download cap. Null input raises
            // the same "too large" error.
            if (text == null || Encoding.UTF8.GetByteCount(text) > 512 * 1024) throw new InvalidDataException("News feed too large.");
            // MaxJsonLength counts characters, so the byte check above is the tighter bound for
            // non-ASCII text.
            var feed = new JavaScriptSerializer { MaxJsonLength = 512 * 1024 }.Deserialize<LauncherFeed>(text);
            // Only schema 1 is accepted, with at most 20 news posts and 500 events; empty arrays
            // are valid but missing ones are not.
            if (feed == null || feed.schema != 1 || feed.news == null || feed.events == null || feed.news.Length > 20 || feed.events.Length > 500) throw new InvalidDataException("Invalid news feed.");
            foreach (var n in feed.news)
            {
                if (n == null || n.title == null || n.title.Length > 300 || n.body == null || n.body.Length > 16000) throw new InvalidDataException("Invalid news entry.");
                if (n.translations != null)
                {
                    // At most three translations, one per supported code, since dictionary keys
                    // are unique.
                    if (n.translations.Count > 3) throw new InvalidDataException("Too many news translations.");
                    foreach (var item in n.translations)
                    {
                        // Translated bodies may be empty, but titles may not be blank, and each
                        // follows the same length limits as the post itself.
                        if ((item.Key != "en" && item.Key != "pt" && item.Key != "es") || item.Value == null || string.IsNullOrWhiteSpace(item.Value.title) || item.Value.title.Length > 300 || item.Value.body == null || item.Value.body.Length > 16000) throw new InvalidDataException("Invalid news translation.");
                    }
                }
            }
            // end must be after start, so a zero-length event fails the whole feed.
            foreach (var e in feed.events) if (e == null || e.name == null || e.name.Length > 300 || e.description == null || e.description.Length > 16000 || e.end <= e.start) throw new InvalidDataException("Invalid calendar entry.");
            if (feed.boosted != null)
            {
                // Invalid boosts become null instead of failing the feed, so news and events still
                // load.
                feed.boosted.creature = ValidateBoost(feed.boosted.creature);
                feed.boosted.boss = ValidateBoost(feed.boosted.boss);
            }
            return feed;
        }
        /// <summary>
        /// Returns null when the entry itself is unusable. Otherwise it returns the same instance,
        /// with image and frames cleared if they fail their checks.
        /// </summary>
        static BoostedEntry ValidateBoost(BoostedEntry entry)
        {
            // A positive id, a non-blank name of at most 160 characters and a positive resetAt are
            // required. A frame copy passes this because it inherits these fields.
            if (entry == null || entry.id <= 0 || string.IsNullOrWhiteSpace(entry.name) || entry.name.Length > 160 || entry.resetAt <= 0) return null;
            if (entry.image != null)
            {
                try
                {
                    // The 180000-character cap is checked before decoding, to bound the work done
                    // by Convert.
                    if (entry.image.Length > 180000) throw new InvalidDataException();
                    byte[] png = Convert.FromBase64String(entry.image);
                    // Requires fixed signature bytes at offsets 0–3 and a fixed chunk tag at
                    // offsets 12–15 before reading the dimensions.
                    if (png.Length < 33 || png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71 || png[12] != 73 || png[13] != 72 || png[14] != 68 || png[15] != 82) throw new InvalidDataException();
                    long width = 0, height = 0;
                    // Reads two big-endian 32-bit values from offsets 16 and 20. Bytes 0,0,0,64
                    // give 64. A long is used so a large top byte cannot turn the value negative.
                    for (int i = 0; i < 4; i++) { width = (width << 8) | png[16 + i]; height = (height << 8) | png[20 + i]; }
                    // Both dimensions must be between 1 and 256 pixels.
                    if (width < 1 || height < 1 || width > 256 || height > 256) throw new InvalidDataException();
                }
                catch (FormatException) { entry.image = null; }
                catch (InvalidDataException) { entry.image = null; }
            }
            // Animation frames are all-or-nothing: any failure drops every frame while the entry
            // and its still image stay.
            if (entry.frames != null)
            {
                // Between 2 and 16 frames are allowed.
                bool ok = entry.frames.Length >= 2 && entry.frames.Length <= 16;
                int total = 0;
                foreach (var encoded in entry.frames)
                {
                    // A null frame stops the loop early, and ok stays false.
                    if (encoded == null) { ok = false; break; }
                    total += encoded.Length;
                    // Each frame is checked by running the image rules on a copy. The copy has no
                    // frames, so the recursion stops after one level.
                    var copy = new BoostedEntry { id = entry.id, name = entry.name, resetAt = entry.resetAt, image = encoded };
                    ValidateBoost(copy);
                    if (copy.image == null) ok = false;
                }
                // The 180000-character cap applies to the sum of all frames, not to each one.
                if (!ok || total > 180000) entry.frames = null;
            }
            return entry;
        }
        /// <summary>
        /// Accepts only an absolute https link to the project's own host on the default port
        /// without user info. Anything else, including null, returns the fixed changelog page.
        /// </summary>
        public static string NewsUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "brarero.example" && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) ? uri.AbsoluteUri : "https://brarero.example/changelog.php";
        }
        /// <summary>
        /// Blocking network call. It throws on network errors, on any status other than OK and on
        /// an oversized or invalid feed.
        /// </summary>
        public static LauncherFeed Load()
        {
            // Sets TLS 1.2 process-wide, which affects every later request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create("https://brarero.example/launcher-feed.php");
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            // Redirects are not followed, so a redirect response reaches the status check below
            // and is rejected.
            request.AllowAutoRedirect = false;
            request.UserAgent = "SoltaLin/3.0";
            // Bypasses caches so each retry fetches fresh data.
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("News are temporarily unavailable.");
                var buffer = new byte[8192];
                int r;
                // Checks before each write, so at most 512 KiB is ever held in memory. Parse then
                // rechecks the decoded text.
                while ((r = stream.Read(buffer, 0, buffer.Length)) > 0) { if (ms.Length + r > 512 * 1024) throw new InvalidDataException("News feed too large."); ms.Write(buffer, 0, r); }
                return Parse(Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
        /// <summary>
        /// Fixed offset with no daylight-saving handling, matching the UTC-3 times shown in the
        /// calendar.
        /// </summary>
        public static DateTime ServerNow() { return DateTime.UtcNow.AddHours(-3); }
        /// <summary>
        /// day is read as a server-time calendar date, and its midnight is UTC 03:00, giving Unix
        /// second s. An event overlaps when it starts before s+86400 and ends after s. An event
        /// ending exactly at s does not count.
        /// </summary>
        public static bool Overlaps(CalendarEvent e, DateTime day) { var epoch = new DateTime(1970, 1, 1); long s = (long)(day.Date.AddHours(3) - epoch).TotalSeconds; return e.start < s + 86400 && e.end > s; }
    }

    public class Chunk { public string h; public int n, z; }
    public class Entry { public string path, sha256; public long size; public Chunk[] chunks; }
    public class Manifest { public int schema; public string version, entry; public Entry[] files; }
    /// <summary>
    /// Pairs a payload string with its signature string.
    /// </summary>
    public class Envelope { public string payload, signature; }
    /// <summary>
    /// Records an affected path together with an original flag.
    /// </summary>
    public class Change { public string path; public bool original; }
    /// <summary>
    /// The list is created up front so changes can be appended without a null check.
    /// </summary>
    public class Transaction { public List<Change> files = new List<Change>(); }
    public class UpdateResult { public int changed; public long downloaded; public string version; }

    // Thrown when live files cannot be replaced because the game still owns them.
    public sealed class GameRunningException : IOException
    {
        public GameRunningException() : base("Close all game windows, including the login screen. The update will resume automatically.") { }
    }
}
