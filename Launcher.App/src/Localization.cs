/*
 * Keeps the launcher's on-screen texts in three languages and tracks which one is active. Each key
 * maps to an array ordered Portuguese, English, Spanish, and Index picks the slot from Current.
 * Apply normalises a language code, sets Current and copies every text into the application's
 * resources so anything reading those keys sees the new language. T fetches one text from code and
 * fills its placeholders. Saved reads the language stored in the Windows registry, and Apply
 * accepts that value as input.
 */
using System;
using System.Collections.Generic;
using Avalonia;

namespace Launcher.App;

/// Three-language support: Portuguese (the built-in default), English and Spanish.
public static class Localization
{
    /// <summary>
    /// Starts as "Por", so T returns Portuguese before Apply runs. Only Apply changes it, and it
    /// always stores one of the three codes.
    /// </summary>
    public static string Current { get; private set; } = "Por";

    /// <summary>
    /// Maps Current to an array slot: "Eng" gives 1, "Spn" gives 2 and anything else gives 0. The
    /// comparison is exact and case-sensitive, which works because Apply only ever stores these
    /// exact spellings.
    /// </summary>
    static int Index => Current == "Eng" ? 1 : Current == "Spn" ? 2 : 0;

    /// <summary>
    /// An unknown key is returned as the key itself, so a missing entry shows its name instead of
    /// throwing. With arguments the text goes through string.Format: under English, T("M_Online",
    /// 42) gives "Online (42)". A text with more placeholders than arguments throws
    /// FormatException. With no arguments string.Format is skipped, so the text is returned exactly
    /// as stored, placeholders and braces included.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        var text = Texts.TryGetValue(key, out var entry) ? entry[Index] : key;
        return args.Length == 0 ? text : string.Format(text, args);
    }

    /// Language written by the original game's settings dialog (portuguese default).
    public static string Saved()
    {
        // Off Windows there is no registry to read, so the default is returned immediately.
        if (!OperatingSystem.IsWindows())
        {
            return "Por";
        }
        // Any exception while opening or reading the key falls back to "Por" instead of
        // propagating to the caller.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Webzen\Mu\Config");
            // If the key exists but the value is absent, GetValue returns its default "Por". The
            // stored string is returned as it is, without normalising, so "eng" or an unrecognised
            // code reach Apply unchanged and are matched there.
            return Convert.ToString(key?.GetValue("LangSelection", "Por")) ?? "Por";
        }
        catch
        {
            return "Por";
        }
    }

    /// <summary>
    /// Matching ignores case, so "eng" or "ENG" select English. Any other input, including null or
    /// an empty string, selects Portuguese. Current is set before Application.Current is checked,
    /// so T follows the new language even when no application exists and the resources are left
    /// untouched.
    /// </summary>
    public static void Apply(string language)
    {
        Current = string.Equals(language, "Eng", StringComparison.OrdinalIgnoreCase)
            ? "Eng"
            : string.Equals(language, "Spn", StringComparison.OrdinalIgnoreCase) ? "Spn" : "Por";
        var app = Application.Current;
        if (app is null)
        {
            return;
        }
        // Every key is written into Application.Current.Resources, replacing whatever the previous
        // call stored under it, so switching language twice leaves only the latest texts.
        // Placeholders such as {0} are copied unfilled, so a resource holding a format string
        // still shows its braces wherever it is read directly.
        foreach (var pair in Texts)
        {
            app.Resources[pair.Key] = pair.Value[Index];
        }
    }

    /// <summary>
    /// Each array must hold exactly three entries, in the order Portuguese, English, Spanish,
    /// because Index reads slots 0 to 2 directly. A shorter array throws IndexOutOfRangeException
    /// in both T and Apply. Keys starting with L_ and M_ share this one dictionary, so Apply pushes
    /// both groups into resources. Entries containing {0} or {1} expect T to get at least that many
    /// arguments. For example, "M_Metrics" needs two, and "M_Updated" needs the version and then
    /// the file count.
    /// </summary>
    static readonly Dictionary<string, string[]> Texts = new()
    {
        ["L_SettingsTip"] = new[] { "Configurações", "Settings", "Configuración" },
        ["L_Minimise"] = new[] { "Minimizar", "Minimize", "Minimizar" },
        ["L_Close"] = new[] { "Fechar", "Close", "Cerrar" },
        ["L_Checking"] = new[] { "{0} · verificando...", "{0} · checking...", "{0} · verificando..." },
        ["L_FreeChecking"] = new[] { "OLDVERSE-1 · verificando...", "OLDVERSE-1 · checking...", "OLDVERSE-1 · verificando..." },
        ["L_GoldChecking"] = new[] { "OLDVERSE-2 (Gold) · verificando...", "OLDVERSE-2 (Gold) · checking...", "OLDVERSE-2 (Gold) · verificando..." },
        ["L_Support"] = new[] { "Suporte", "Support", "Soporte" },
        ["L_News"] = new[] { "ANÚNCIOS", "NEWS", "ANUNCIOS" },
        ["L_NewsSub"] = new[] { "INFORMAÇÕES OFICIAIS", "OFFICIAL INFORMATION", "INFORMACIÓN OFICIAL" },
        ["L_NewsBody"] = new[]
        {
            "• OLDVERSE-1 (PvP / 1x)\n• OLDVERSE-2 (Gold) (Non-PvP)\n• Cash Shop Original (Tecla X)\n• Zero venda de equipamentos",
            "• OLDVERSE-1 (PvP / 1x)\n• OLDVERSE-2 (Gold) (Non-PvP)\n• Original Cash Shop (X key)\n• No equipment sales",
            "• OLDVERSE-1 (PvP / 1x)\n• OLDVERSE-2 (Gold) (Non-PvP)\n• Cash Shop Original (Tecla X)\n• Sin venta de equipos",
        },
        ["L_Ready"] = new[] { "Pronto para jogar · EX803", "Ready to play · EX803", "Listo para jugar · EX803" },
        ["L_Client"] = new[] { "Cliente EX803", "EX803 Client", "Cliente EX803" },
        ["L_Play"] = new[] { "JOGAR", "PLAY", "JUGAR" },
        ["L_Settings"] = new[] { "CONFIGURAÇÕES", "SETTINGS", "CONFIGURACIÓN" },
        ["L_Video"] = new[] { "VÍDEO", "VIDEO", "VÍDEO" },
        ["L_Audio"] = new[] { "ÁUDIO", "AUDIO", "AUDIO" },
        ["L_Advanced"] = new[] { "AVANÇADO", "ADVANCED", "AVANZADO" },
        ["L_Resolution"] = new[] { "RESOLUÇÃO NATIVA (EX803)", "NATIVE RESOLUTION (EX803)", "RESOLUCIÓN NATIVA (EX803)" },
        ["L_Windowed"] = new[] { "Modo Janela", "Windowed Mode", "Modo Ventana" },
        ["L_VSync"] = new[] { "Ativar VSync", "Enable VSync", "Activar VSync" },
        ["L_ShowFps"] = new[] { "Mostrar FPS (Ctrl+F12)", "Show FPS (Ctrl+F12)", "Mostrar FPS (Ctrl+F12)" },
        ["L_ColorDepth"] = new[] { "PROFUNDIDADE DE CORES", "COLOR DEPTH", "PROFUNDIDAD DE COLOR" },
        ["L_Color32"] = new[] { "32-bit (Recomendado)", "32-bit (Recommended)", "32-bit (Recomendado)" },
        ["L_Profile"] = new[] { "PERFIL DE DESEMPENHO · FPS ADAPTATIVO", "PERFORMANCE PROFILE · ADAPTIVE FPS", "PERFIL DE RENDIMIENTO · FPS ADAPTATIVO" },
        ["L_ProfileOriginal"] = new[] { "Original — Webzen padrão (sem limite em 2º plano)", "Original — Webzen default (no background limit)", "Original — Webzen estándar (sin límite en 2º plano)" },
        ["L_ProfileBalanced"] = new[] { "Equilibrado — 15 FPS em 2º plano / 5 FPS minimizado", "Balanced — 15 FPS in background / 5 FPS minimized", "Equilibrado — 15 FPS en 2º plano / 5 FPS minimizado" },
        ["L_ProfileEco"] = new[] { "Econômico / Multi-client — 10 FPS fundo / 3 FPS min.", "Saver / Multi-client — 10 FPS background / 3 FPS min.", "Ahorro / Multi-cliente — 10 FPS fondo / 3 FPS min." },
        ["L_AudioTitle"] = new[] { "ÁUDIO ORIGINAL WEBZEN", "ORIGINAL WEBZEN AUDIO", "AUDIO ORIGINAL WEBZEN" },
        ["L_Music"] = new[] { "Ativar Música Ambiente", "Enable Background Music", "Activar Música Ambiental" },
        ["L_Sound"] = new[] { "Ativar Efeitos Sonoros", "Enable Sound Effects", "Activar Efectos de Sonido" },
        ["L_Volume"] = new[] { "VOLUME GERAL (0–10)", "MASTER VOLUME (0–10)", "VOLUMEN GENERAL (0–10)" },
        ["L_Language"] = new[] { "IDIOMA", "LANGUAGE", "IDIOMA" },
        ["L_MinimiseOnPlay"] = new[] { "Minimizar Launcher ao iniciar o jogo", "Minimize Launcher when the game starts", "Minimizar el Launcher al iniciar el juego" },
        ["L_MultiClient"] = new[] { "Permitir múltiplas instâncias (Multi-client)", "Allow multiple instances (Multi-client)", "Permitir varias instancias (Multi-cliente)" },
        ["L_VerifyFiles"] = new[] { "Verificar arquivos", "Verify files", "Verificar archivos" },
        ["L_Defaults"] = new[] { "Restaurar padrões", "Restore defaults", "Restaurar valores" },
        ["L_Cancel"] = new[] { "Cancelar", "Cancel", "Cancelar" },
        ["L_Save"] = new[] { "Salvar", "Save", "Guardar" },
        ["M_Metrics"] = new[] { "Cliente EX803 · {0} · Launcher v{1}", "EX803 Client · {0} · Launcher v{1}", "Cliente EX803 · {0} · Launcher v{1}" },
        ["M_UnknownVersion"] = new[] { "versão desconhecida", "unknown version", "versión desconocida" },
        ["M_NoClient"] = new[] { "Cliente não encontrado: main.exe ausente.", "Client not found: main.exe is missing.", "Cliente no encontrado: falta main.exe." },
        ["M_CheckingUpdates"] = new[] { "Verificando atualizações assinadas...", "Checking signed updates...", "Verificando actualizaciones firmadas..." },
        ["M_UpToDate"] = new[] { "Launcher v{0} · Cliente atualizado · Pronto para jogar.", "Launcher v{0} · Client up to date · Ready to play.", "Launcher v{0} · Cliente actualizado · Listo para jugar." },
        ["M_Updated"] = new[] { "Launcher v{0} · Atualizado ({1} arquivo(s)) · Pronto para jogar.", "Launcher v{0} · Updated ({1} file(s)) · Ready to play.", "Launcher v{0} · Actualizado ({1} archivo(s)) · Listo para jugar." },
        ["M_Offline"] = new[] { "Patch Server indisponível · Modo offline seguro.", "Patch server unavailable · Safe offline mode.", "Servidor de parches no disponible · Modo sin conexión seguro." },
        ["L_NewsLoading"] = new[] { "Carregando anúncios…", "Loading announcements…", "Cargando anuncios…" },
        ["L_NewsEmpty"] = new[] { "Nenhum anúncio publicado no momento.", "No announcements published right now.", "Ningún anuncio publicado por ahora." },
        ["L_NewsOffline"] = new[] { "Portal indisponível. Os anúncios aparecerão quando houver conexão.", "Portal unavailable. Announcements will appear once connected.", "Portal no disponible. Los anuncios aparecerán al conectarse." },
        ["M_Unavailable"] = new[] { "Indisponível", "Unavailable", "No disponible" },
        ["M_Online"] = new[] { "Online ({0})", "Online ({0})", "En línea ({0})" },
        ["M_Down"] = new[] { "Offline", "Offline", "Fuera de línea" },
        ["M_FileMissing"] = new[] { "Arquivo main.exe não encontrado.", "main.exe not found.", "No se encontró main.exe." },
        ["M_FileFound"] = new[] { "main.exe encontrado · Cliente EX803", "main.exe found · EX803 Client", "main.exe encontrado · Cliente EX803" },
        ["M_PrefsOnly"] = new[] { "Cliente não encontrado: só as preferências do Windows foram salvas.", "Client not found: only the Windows preferences were saved.", "Cliente no encontrado: solo se guardaron las preferencias de Windows." },
        ["M_Saved"] = new[] { "Configurações salvas (Vídeo, Áudio e Desempenho).", "Settings saved (Video, Audio and Performance).", "Configuración guardada (Vídeo, Audio y Rendimiento)." },
        ["M_SaveFailed"] = new[] { "Não foi possível salvar as configurações ({0}).", "Could not save the settings ({0}).", "No fue posible guardar la configuración ({0})." },
        ["M_Altered"] = new[] { "Arquivos do jogo alterados: {0}. Reabra o Launcher para reparar ou reinstale o cliente.", "Game files were changed: {0}. Reopen the Launcher to repair or reinstall the client.", "Archivos del juego alterados: {0}. Vuelva a abrir el Launcher para reparar o reinstale el cliente." },
        ["M_ProtChecking"] = new[] { "OLDVERSE ANTI-CHEAT: verificando arquivos...", "OLDVERSE ANTI-CHEAT: checking files...", "OLDVERSE ANTI-CHEAT: verificando archivos..." },
        ["M_ProtOk"] = new[] { "OLDVERSE ANTI-CHEAT: {0} arquivos íntegros", "OLDVERSE ANTI-CHEAT: {0} files verified", "OLDVERSE ANTI-CHEAT: {0} archivos íntegros" },
        ["M_ProtBlocked"] = new[] { "OLDVERSE ANTI-CHEAT: arquivo alterado", "OLDVERSE ANTI-CHEAT: file changed", "OLDVERSE ANTI-CHEAT: archivo alterado" },
        ["M_ProtNone"] = new[] { "OLDVERSE ANTI-CHEAT: sem referência assinada", "OLDVERSE ANTI-CHEAT: no signed reference", "OLDVERSE ANTI-CHEAT: sin referencia firmada" },
        ["M_ProtError"] = new[] { "OLDVERSE ANTI-CHEAT: verificação falhou", "OLDVERSE ANTI-CHEAT: check failed", "OLDVERSE ANTI-CHEAT: la verificación falló" },
        ["M_Started"] = new[] { "Cliente EX803 iniciado!", "EX803 client started!", "¡Cliente EX803 iniciado!" },
        ["M_StartFailed"] = new[] { "Falha ao iniciar o jogo ({0}).", "Failed to start the game ({0}).", "Error al iniciar el juego ({0})." },
    };
}
