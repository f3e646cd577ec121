/*
 * Provides the user-interface text in Spanish or English, chosen by one process-wide language
 * value. Detect, Set and SetFromString write that value. Translate and TranslateFormat read it on
 * every call to pick between two static key-to-text dictionaries, falling back to Spanish and then
 * to the key itself. A string returned earlier does not change when the language changes, so
 * callers must call Translate again to show text in the new language. Both dictionaries and
 * Current are static initializers, so they are built before any member of the class is first used.
 */
using System;
using System.Collections.Generic;

namespace MideVio.Services;

/// <summary>
/// Traducciones inline para los strings de la UI. Idioma detectado de
/// CultureInfo.CurrentUICulture.TwoLetterISOLanguageName al arrancar y
/// fijable manualmente desde Settings.
///
/// Uso: Translate("settings.title") → "⚙ Configuración — MideVio" o
///                                    "⚙ Settings — MideVio".
/// </summary>
public static class Strings
{
    /// <summary>
    /// Spanish is the first member, so its underlying value is 0 and default(Lang) is Spanish. Any
    /// value other than English, including an out-of-range cast such as (Lang)5, is handled as
    /// Spanish by Code and Translate, because both only test for English.
    /// </summary>
    public enum Lang { Spanish, English }

    /// <summary>
    /// Starts as Spanish and stays Spanish until Set or SetFromString is called. Nothing in the
    /// class calls Detect on its own, so the UI culture has no effect until a caller asks for it.
    /// The setter is private, so Set and SetFromString are the only ways to change the value. It is
    /// a single static value with no locking, shared by every caller in the process.
    /// </summary>
    public static Lang Current { get; private set; } = Lang.Spanish;

    /// <summary>Detecta de CultureInfo.CurrentUICulture. Default Spanish si falla.</summary>
    public static Lang Detect()
    {
        // The try covers reading CultureInfo.CurrentUICulture and its TwoLetterISOLanguageName. If
        // either throws, the catch below returns Spanish, so Detect itself never throws. A culture
        // that resolves without error but is not Spanish still goes to English. For example, the
        // invariant culture reports "iv" and gives English.
        try
        {
            // ES en cualquier variante (es, es-ES, es-MX...) → Español. El
            // resto → English.
            var code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // The comparison ignores case and looks only at the two-letter language code, so every
            // regional variant of Spanish collapses to Spanish. For example, es-MX and es-AR both
            // report "es" and give Spanish. Every other language gives English, including ones
            // close to Spanish: Catalan reports "ca" and Portuguese reports "pt", so both give
            // English.
            return code.Equals("es", StringComparison.OrdinalIgnoreCase) ? Lang.Spanish : Lang.English;
        }
        catch { return Lang.Spanish; }
    }

    /// <summary>
    /// Stores the value as given, with no check and no re-detection. Later Translate,
    /// TranslateFormat and Code calls use it at once. Text that is already on screen keeps its old
    /// language until it is fetched again.
    /// </summary>
    public static void Set(Lang lang) => Current = lang;

    /// <summary>
    /// Turns a stored language code back into Current. An empty value means "follow the system" and
    /// defers to Detect. Any other value is reduced to English or Spanish by its prefix alone.
    /// Passing Code back in always restores the same Current, because "en" maps to English and "es"
    /// maps to Spanish.
    /// </summary>
    public static void SetFromString(string? code)
    {
        // Only null and "" take the detection path. A string of spaces is not empty, so it falls
        // through to the prefix test and gives Spanish, not the detected language. When the UI
        // culture cannot be read, Detect still returns Spanish here.
        if (string.IsNullOrEmpty(code)) { Current = Detect(); return; }
        // The test is an ordinal, case-insensitive prefix check, not an exact match. "en", "EN",
        // "en-US" and "english" all give English. Every other non-empty value gives Spanish,
        // including unknown codes such as "fr" or "de". An unknown code therefore never triggers
        // Detect; only an empty value does.
        Current = code.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? Lang.English : Lang.Spanish;
    }

    /// <summary>
    /// Always returns one of exactly two codes, "en" or "es". These are the two values that
    /// SetFromString maps back to the same Current, so the code can be stored and later restored
    /// without drift. An out-of-range Lang reports "es", in line with how Translate treats it.
    /// </summary>
    public static string Code => Current == Lang.English ? "en" : "es";

    /// <summary>Devuelve la versión del idioma actual. Si no existe, fallback al ES, si tampoco, devuelve la key.</summary>
    public static string Translate(string key)
    {
        // The English dictionary is read only when Current is English. If an English entry exists
        // for the key, it wins. Keys are compared with the default ordinal, case-sensitive string
        // comparer, so "BTN.SAVE" does not find "btn.save". A null key makes
        // Dictionary.TryGetValue throw ArgumentNullException, and Translate does not catch it.
        if (Current == Lang.English && _en.TryGetValue(key, out var v)) return v;
        // The Spanish dictionary is the fallback in both modes. In Spanish mode it is the only
        // source. In English mode it answers any key that has no English entry, so such a key
        // shows Spanish text in an English UI instead of the raw key.
        if (_es.TryGetValue(key, out var es)) return es;
        // The raw key is returned only when neither lookup succeeds. Through TranslateFormat, the
        // key then becomes the format template. Keys such as "missing.key" hold no braces, so
        // TranslateFormat("missing.key", 5) returns "missing.key" and ignores the argument. When a
        // key is found, string.Format throws FormatException if the template names a higher index
        // than the arguments supplied. For example, "status.counter" uses {0}, {1} and {2}, so it
        // needs three arguments: (2, 3, 7) gives "2 active · 3 queued · 7 completed" in English or
        // "2 activas · 3 en cola · 7 completadas" in Spanish.
        return key;
    }

    /// <summary>Helper para strings con placeholders ({0}, {1}).</summary>
    public static string TranslateFormat(string key, params object[] args) => string.Format(Translate(key), args);

    // ============================================================================
    // DICCIONARIOS
    // ============================================================================

    private static readonly Dictionary<string, string> _es = new()
    {
        // Botones genéricos
        ["btn.back"]                          = "◀",
        ["btn.forward"]                       = "▶",
        ["btn.refresh"]                       = "🔄 Recargar",
        ["btn.go"]                            = "Ir →",
        ["btn.stop_js"]                       = "⏸ Parar JS",
        ["btn.resume_js"]                     = "▶ Reanudar JS",
        ["btn.clear_browser_data"]            = "🧹 Datos navegador",
        ["btn.open_log"]                      = "📋 Abrir log",
        ["btn.add_tab"]                       = "+ Pestaña",
        ["btn.settings"]                      = "⚙ Ajustes",
        ["sidebar.media_count"]               = "Medios detectados: {0}",
        ["sidebar.quality"]                   = "Calidad:",
        ["sidebar.audio_only"]                = "Descargar sólo audio (mp3)",
        ["sidebar.audio_only_tooltip"]        = "Si se activa, descarga sólo el audio en mp3 y borra cualquier vídeo intermedio.",
        ["btn.transcribe_local"]              = "📝 Transcribir vídeo local",
        ["sidebar.auto_transcribe"]           = "Autotranscribir",
        ["sidebar.auto_transcribe_tooltip"]   = "Genera .srt y .txt junto al audio descargado. La primera vez descarga Whisper Turbo (~547 MB).",
        ["btn.refresh_media"]                 = "🔄 Refrescar",
        ["btn.stop_all"]                      = "⏹ Parar todo",
        ["q.best"]                            = "Best",
        ["q.audio"]                           = "Solo audio",

        // Cabeceras grid
        ["col.title"]                         = "Título",
        ["col.status"]                        = "Estado",
        ["col.progress"]                      = "Progreso",
        ["col.speed"]                         = "Velocidad",
        ["col.eta"]                           = "ETA",
        ["col.size"]                          = "Tamaño",
        ["col.quality"]                       = "Calidad",

        // Panels padre
        ["panel.downloads"]                   = "⬇ Cola de descargas",
        ["panel.log"]                         = "📋 Registro",
        ["btn.clear_completed"]               = "🧹 Completados",
        ["btn.clear"]                         = "Limpiar",

        // Menú contextual
        ["ctx.open_file"]                     = "Abrir archivo",
        ["ctx.open_folder"]                   = "Abrir carpeta",
        ["ctx.stop_live"]                     = "⏹ Detener (grabación live)",
        ["ctx.cancel"]                        = "Cancelar",
        ["ctx.retry"]                         = "Reintentar",
        ["ctx.remove"]                        = "Quitar de la lista",
        ["ctx.clear_completed"]               = "Limpiar completados",
        ["ctx.clear_all"]                     = "Limpiar TODO",
        ["ctx.transcribe_again"]              = "📝 Re-transcribir con otro idioma...",
        ["ctx.translate_to"]                  = "🌐 Traducir transcripción a...",

        // Status bar
        ["status.ready"]                      = "Listo",
        ["status.no_active_dl"]               = "No hay descargas activas",
        ["dlg.stop_all.title"]                = "Detener todas las descargas",
        ["dlg.stop_all.msg"]                  = "Hay {0} descarga(s) en curso.\n\nSí — Detener todo y conservar los archivos parciales (podrás reanudar/convertir lo descargado).\nNo — Detener todo y descartar (cancelación limpia).\nCancelar — No hacer nada.",
        ["dlg.stop_all.stopped"]              = "Detenidas {0} descargas",

        // Settings dialog
        ["settings.title"]                    = "⚙ Configuración — MideVio",
        ["settings.output_dir"]               = "Carpeta de salida:",
        ["settings.api_key"]                  = "API Key:",
        ["settings.model"]                    = "Modelo:",
        ["settings.max_concurrent"]           = "Máx. simultáneas:",
        ["settings.section_youtube"]          = "── YouTube ──",
        ["settings.subs_default"]             = "Descargar subtítulos por defecto",
        ["settings.transcribe_default"]       = "Transcribir audio por defecto (requiere OpenRouter)",
        ["settings.sub_lang"]                 = "Idioma subtítulos:",
        ["settings.browser_cookies"]          = "Cookies del navegador:",
        ["settings.cookies_hint"]             = "Para evitar 'Sign in to confirm you're not a bot'",
        ["settings.cookies_warning"]          = "⚠ Si yt-dlp dice \"Could not copy cookie database\" significa que el navegador\n    está abierto y bloquea su BD. Ciérralo del todo (incluida la bandeja del\n    sistema) o cambia aquí a otro navegador.",
        ["settings.mcp_cmd"]                  = "Comando de instalación:",
        ["settings.mcp_copy"]                 = "📋 Copiar",
        ["settings.mcp_open_folder"]          = "📂 Abrir carpeta del MCP",
        ["settings.section_language"]         = "── Idioma ──",
        ["settings.language"]                 = "Idioma:",
        ["settings.lang.auto"]                = "Auto (Windows)",
        ["settings.lang.es"]                  = "Español",
        ["settings.lang.en"]                  = "English",
        ["settings.lang.note"]                = "Cambia al reiniciar la app.",
        ["btn.save"]                          = "💾 Guardar",
        ["btn.cancel"]                        = "Cancelar",
        ["btn.ok"]                            = "Aceptar",
        ["msg.config_saved"]                  = "Configuración guardada",

        // Phases — los strings con {0} son format.
        ["phase.queuing"]                     = "En cola",
        ["phase.dl_video"]                    = "Descargando vídeo",
        ["phase.dl_audio"]                    = "Descargando audio",
        ["phase.convert_mp3"]                 = "Convirtiendo a mp3",
        ["phase.merge_va"]                    = "Uniendo vídeo + audio",
        ["phase.convert_video"]               = "Convirtiendo vídeo",
        ["phase.dl_subs"]                     = "Bajando subtítulos",
        ["phase.transcribe"]                  = "Transcribiendo audio",
        ["phase.transcribe_local"]            = "Transcribiendo (local)",
        ["phase.translate"]                   = "Traduciendo → {0}",
        ["phase.translate_loading"]           = "Cargando modelo traducción…",
        ["phase.extracting_audio"]            = "Extrayendo audio",
        ["phase.prepare_wav"]                 = "Preparando audio (16 kHz)",

        // Settings: grupo Transcription.
        ["settings.transcribe_backend"]       = "Usar:",
        ["settings.transcribe_backend.local"] = "Local (Whisper Turbo)",
        ["settings.transcribe_backend.openrouter"] = "OpenRouter (cloud)",
        ["settings.whisper_model"]            = "Modelo Whisper:",
        ["settings.whisper_language"]         = "Idioma transcripción:",
        ["settings.whisper_download"]         = "📥 Descargar / reinstalar",
        ["settings.whisper_remove"]           = "🗑 Borrar binario instalado",
        ["settings.whisper_status"]           = "Whisper: {0}",
        ["settings.whisper.not_installed"]    = "no instalado",
        ["settings.whisper.installed"]        = "instalado ({0}, {1})",
        ["dlg.whisper_install.title"]         = "Instalar Whisper local",
        ["dlg.whisper_install.msg"]           = "Para Autotranscribir hay que descargar Whisper Turbo (~{0} MB la primera vez).\n\n¿Descargar ahora?",
        ["dlg.whisper_build.title"]           = "GPU NVIDIA detectada",
        ["dlg.whisper_build.msg"]             = "Se ha detectado una {0}.\n\nEl build con GPU (CUDA) transcribe mucho más rápido pero ocupa ~670 MB de descarga; incluye todo lo necesario, no hace falta instalar el CUDA Toolkit.\n\nEl build de CPU son ~8 MB.\n\nPodrás cambiarlo cuando quieras en Ajustes → Hardware.",
        ["dlg.whisper_build.gpu"]             = "Usar GPU — CUDA (~670 MB)",
        ["dlg.whisper_build.cpu"]             = "Usar CPU (~8 MB)",
        ["dlg.whisper_reinstall.msg"]         = "Whisper {0} ya está instalado. ¿Reinstalar de todas formas?",
        ["dlg.whisper_remove.msg"]            = "Se borrará el binario de whisper-cli (los modelos descargados se conservan).\n\n¿Continuar?",
        ["dlg.whisper.downloading"]           = "Descargando Whisper...",

        // Phases adicionales + status terminal
        ["phase.embed_subs"]                  = "Incrustando subtítulos",
        ["phase.completed"]                   = "Completado ✓",
        ["phase.cancelling"]                  = "Cancelando…",
        ["phase.cancelled"]                   = "Cancelado",
        ["phase.error"]                       = "Error: {0}",
        ["phase.resolving_formats"]           = "Resolviendo formatos…",
        ["phase.connecting"]                  = "Conectando…",
        ["phase.loading_whisper_model"]       = "Cargando modelo Whisper",
        ["phase.loading_nllb_model"]          = "Cargando modelo NLLB",
        ["phase.nllb_model_download"]         = "Descargando modelo NLLB-200 int8 (~900 MB) — 3-8 min según conexión…",

        // Settings pestaña Hardware
        ["settings.translation_backend"]      = "Backend NLLB:",
        ["settings.translation_backend.hint"] = "En CPUs modernas, «Forzar CPU» suele ganar a la GPU con este modelo int8.",
        ["settings.batch_size"]               = "Segmentos en paralelo:",
        ["settings.batch_size.hint"]          = "más = más rápido, más memoria",

        // Títulos de grupo (se pintan sobre la línea del borde)
        ["settings.group.transcribe_engine"]  = " Motor de transcripción ",
        ["settings.group.whisper_local"]      = " Whisper local ",
        ["settings.group.openrouter"]         = " OpenRouter (transcripción en la nube) ",
        ["settings.group.nllb_general"]       = " Traducción automática (NLLB-200) ",
        ["settings.group.nllb_engine"]        = " Motor de traducción ",

        // Pestaña Hardware
        ["settings.group.gpus_detected"]      = " Tarjetas gráficas detectadas ",
        ["settings.group.hw_translation"]     = " GPU para traducción (NLLB / DirectML) ",
        ["settings.group.hw_whisper"]         = " GPU para transcripción (Whisper) ",
        ["settings.group.ytdlp_binary"]       = " Binario yt-dlp ",
        ["settings.group.js_runtime"]         = " Runtime JavaScript (necesario para YouTube) ",
        ["settings.hw.redetect"]              = "🔄 Volver a detectar",
        ["settings.hw.no_gpus"]               = "(no se detectaron adaptadores)",
        ["settings.hw.gpu_for_translation"]   = "Tarjeta a usar:",
        ["settings.hw.gpu_auto"]              = "Automático — la más potente ({0})",
        ["settings.hw.dml_hint"]              = "Solo se aplica cuando el motor de traducción es «Automático (GPU)». Al cambiarla se recarga el modelo.",
        ["settings.hw.whisper_engine"]        = "Motor:",
        ["settings.hw.whisper_engine.auto"]   = "Automático (GPU si hay NVIDIA)",
        ["settings.hw.whisper_engine.cuda"]   = "Forzar GPU NVIDIA (CUDA)",
        ["settings.hw.whisper_engine.cpu"]    = "Forzar CPU",
        ["settings.hw.whisper_device"]        = "Tarjeta CUDA:",
        ["settings.hw.installed_build"]       = "Build instalado: {0}",
        ["settings.hw.build.cuda"]            = "GPU (CUDA)",
        ["settings.hw.build.cpu"]             = "CPU",
        ["settings.hw.build.none"]            = "ninguno",
        ["settings.hw.nvidia_ok"]             = "✓ Driver NVIDIA presente — {0}",
        ["settings.hw.toolkit_not_needed"]    = "el build CUDA trae su propio runtime, no hace falta el Toolkit",
        ["settings.hw.no_nvidia"]             = "Sin driver NVIDIA: Whisper usará CPU (la GPU integrada no sirve para CUDA)",
        ["settings.hw.no_nvidia_short"]       = "(sin tarjeta NVIDIA)",

        // Restore defaults button
        ["settings.restore_defaults"]         = "🔄 Restaurar valores por defecto",
        ["settings.restore_defaults.confirm_title"] = "Restaurar valores por defecto",
        ["settings.restore_defaults.applied"] = "Ajustes restaurados. Pulsa Guardar para aplicar.",
        ["settings.restore_defaults.confirm"] = "Esto devuelve la ventana, los paneles y las columnas a su tamaño por defecto.\n\n¿Continuar?",
        ["settings.toast.restore_ok"]         = "Diseño de la ventana restaurado",
        ["settings.toast.hw_redetected"]      = "Hardware re-detectado",
        ["settings.lang.restart"]             = "Reinicia la app para aplicar el idioma en toda la interfaz",
        ["settings.saving.error"]             = "No se pudieron guardar los ajustes",
        ["filter.media"]                      = "Audio/vídeo",
        ["filter.all"]                        = "Todos los ficheros (*.*)|*.*",

        // Settings — sección Mantenimiento
        ["settings.maintenance_section"]                = "── Mantenimiento ──",

        // Tooltips warnings
        ["tooltip.nav.back"]                  = "Atrás",
        ["tooltip.nav.forward"]               = "Adelante",
        ["tooltip.nav.refresh"]               = "Recargar la página",
        ["tooltip.nav.stop_js"]               = "Pausa el JavaScript de la página (útil cuando reproduce un vídeo solo o bloquea la detección).",
        ["tooltip.nav.resume_js"]             = "Reanuda el JavaScript pausado.",
        ["tooltip.nav.clear_data"]            = "Limpia cookies/caché/historial del navegador integrado.",
        ["tooltip.nav.open_log"]              = "Abre el log persistente en disco.",
        ["tooltip.nav.add_tab"]               = "Nueva pestaña.",
        ["tooltip.nav.settings"]              = "Abrir Ajustes.",
        ["tooltip.whisper.q5_0"] = "Q5_0 — Más rápido, menor calidad. Recomendado para CPU modesto.",
        ["tooltip.whisper.q8_0"] = "Q8_0 — Calidad intermedia, ~60% más lento que Q5_0.",
        ["tooltip.whisper.f16"]  = "F16 — Máxima calidad, mucho más lento. Recomendado con GPU.",
        ["msg.no_local_file"]     = "No se encuentra el archivo descargado, puede que se haya borrado o movido.",
        ["msg.no_srt"]            = "No se encontró el archivo de subtítulos (.srt). Usa 'Re-transcribir' primero para generarlo.",

        // Doble-verificación en paridad Restaurar defaults.
        ["settings.restore_defaults.confirm_msg_v2"] = "Esto resetea todas las preferencias (carpeta de salida, modelos seleccionados, idiomas).\n\nNO borra los modelos ya descargados ni el historial.\n\n¿Continuar?",

        // Settings tabs
        ["settings.tab.general"]        = "General",
        ["settings.tab.downloads"]      = "Descargas",
        ["settings.tab.transcription"]  = "Transcripción",
        ["settings.tab.translation"]    = "Traducción",
        ["settings.tab.hardware"]       = "Hardware",
        ["settings.tab.ytdlp"]          = "yt-dlp",
        ["settings.tab.mcp"]            = "MCP",
        ["common.none"]                 = "(ninguno)",
        ["common.same"]                 = "(misma)",

        // NLLB settings
        ["settings.nllb.translate_auto"]   = "Traducir automáticamente al idioma de destino",
        ["settings.nllb.target_lang_label"]= "Idioma destino por defecto:",
        ["settings.nllb.download_btn"]     = "📥 Descargar modelo NLLB-200 (~600 MB)",

        // NllbDownloadDialog strings (build mode)
        ["nllb.download.title"]               = "📥 Modelo NLLB ONNX (DirectML)",

        // Browser-clear-data dialog strings
        ["browser.clear.title"]               = "Limpiar datos del navegador",
        ["browser.clear.cookies"]             = "Cookies",
        ["browser.clear.cache"]               = "Caché",
        ["browser.clear.history"]             = "Historial",
        ["browser.clear.btn"]                 = "🗑 Limpiar seleccionados",

        // TranscribeLocalDialog strings
        ["transcribe.dialog.title"]           = "Selecciona un vídeo o audio para transcribir",
        ["transcribe.dialog.filter"]          = "Vídeo/Audio|*.mp4;*.mkv;*.avi;*.mov;*.webm;*.mp3;*.m4a;*.aac;*.flac;*.wav;*.ogg|Todos|*.*",

        // Cookies-unavailable dialog strings
        ["cookies.unavailable.msg"]           = "No se ha podido leer la base de datos de cookies de '{0}'.\nEsto suele significar que {0} no está instalado o el perfil no existe.\n\n¿Desactivar las cookies del navegador permanentemente?\n\nSí — Limpia el ajuste; las descargas funcionarán sin cookies (sólo afecta a vídeos privados/edad).\nNo — Mantiene la configuración (cada descarga reintentará primero con cookies).",
        ["cookies.unavailable.title"]         = "Cookies del navegador no disponibles",

        // Status messages
        ["error.no_local_file"]               = "No hay fichero local asociado a esta descarga.",
        ["error.operation_failed"]            = "Error en {0}: {1}",

        // yt-dlp auto-update dialog strings
        ["ytdlp.not_found"]                   = "yt-dlp.exe no encontrado",
        ["ytdlp.already_latest"]              = "yt-dlp ya está actualizado ({0})",
        ["ytdlp.updating"]                    = "Actualizando yt-dlp…",
        ["ytdlp.update_ok"]                   = "yt-dlp actualizado correctamente",
        ["ytdlp.update_failed"]               = "No se pudo actualizar yt-dlp: {0}",

        // Descarga del modelo de traducción
        ["translator.download_confirm"]       = "La traducción usa un modelo NLLB-200 (~{0} MB). Se descarga sólo la primera vez.\n\n¿Descargar ahora?",
        ["translator.download_confirm.title"] = "Instalar modelo de traducción",
        ["translator.download_progress.title"]= "Descargando modelo de traducción…",
        ["translator.download_error"]         = "Error descargando modelo:\n{0}",

        // Toast notifications
        ["toast.nllb_ready"]                  = "Modelo NLLB-200 listo",
        ["toast.see_detail"]                  = "Ver detalle",
        ["toast.transcribe_failed"]           = "Transcripción fallida",
        ["toast.sidecar_restarted"]           = "Sidecar de traducción reiniciado",
        ["toast.sidecar_restart_failed"]      = "No se pudo reiniciar el sidecar: {0}",
        ["toast.hw_redetected"]               = "Hardware re-detectado: {0}",
        ["toast.jsruntime_ready"]             = "Runtime JS instalado — YouTube volverá a extraer todos los formatos",
        ["toast.retry_queued"]                = "Reintento encolado: {0}",
        ["toast.overflow"]                    = "+{0} errores adicionales (ver log)",

        // QueueItemRow phase strings
        ["phase.error_short"]                 = "Error",
        ["friendly.forbidden"]                = "El sitio rechazó la conexión (403). Configura cookies del navegador en Ajustes.",
        ["friendly.sign_in"]                  = "El sitio pide iniciar sesión. Configura cookies del navegador en Ajustes.",
        ["friendly.unable_extract"]           = "El sitio cambió. Prueba a actualizar yt-dlp (Ajustes → yt-dlp).",
        ["friendly.no_supported_js"]          = "Falta runtime JS (Node.js/Deno) para extraer este vídeo.",
        ["friendly.timeout"]                  = "Tiempo de espera agotado.",
        ["friendly.network"]                  = "Error de red. Comprueba tu conexión.",
        ["friendly.cookies_db"]               = "El navegador está abierto y bloquea su BD de cookies. Ciérralo o cambia de navegador en Ajustes.",
        ["error.disk_full"]                   = "Disco lleno — libera espacio o cambia la carpeta de salida.",
        ["error.permission_denied"]           = "Sin permiso para escribir en esa carpeta. Cambia la carpeta de salida en Ajustes.",

        // QueueRowControl action column
        ["col.action"]                        = "Acción",
        ["action.retry"]                      = "⟲ Reintentar",
        ["action.cancel"]                     = "⏹ Cancelar",
        ["action.open_folder"]                = "📂 Abrir",

        // Misc labels / statuses
        ["status.counter"]                    = "{0} activas · {1} en cola · {2} completadas",
        ["status.loaded"]                     = "Cargado: {0}",
        ["status.no_active_tab"]              = "No hay pestaña activa",
        ["status.js_paused"]                  = "JavaScript pausado en esta pestaña (CDP)",
        ["status.js_resumed"]                 = "JavaScript reanudado",
        ["status.js_not_frozen"]              = "JS no estaba congelado en esta pestaña",
        ["status.detecting_media"]            = "Detectando medios…",
        ["status.media_detected"]             = "Detectados {0} medios",
        ["status.completed_item"]             = "Completado: {0}",
        ["status.mcp_cmd_copied"]             = "Comando MCP copiado al portapapeles",
        ["btn.download_or_queue"]             = "⬇ Descargar / encolar",

        // BrowserService / Yt-dlp dialog misc
        ["tab.new"]                           = "Nueva pestaña",
        ["page.no_title"]                     = "Sin título",
        ["whisper.model.q5"]                  = "Q5_0 (~547 MB, rápido)",
        ["whisper.model.q8"]                  = "Q8_0 (~874 MB)",
        ["whisper.model.f16"]                 = "F16 (~1.6 GB)",

        // YtDlpUpdateDialog UI
        ["ytdlp.btn.update"]                  = "🔄 Actualizar yt-dlp",
        ["ytdlp.btn.redownload"]              = "⬇ Redescargar yt-dlp (fallback)",
        ["ytdlp.updating"]                    = "Actualizando…",
        ["ytdlp.version.updating"]            = "yt-dlp: actualizando…",
        ["ytdlp.hint"]                        = "Si \"Actualizar\" falla con rate-limit (HTTP 403), usa \"Redescargar\":\ndescarga directamente la última yt-dlp.exe del repositorio oficial\n(github.com/yt-dlp/yt-dlp) sin pasar por la API de GitHub.",
        ["ytdlp.jsruntime.install"]           = "📥 Instalar runtime JS (Deno, ~42 MB)",
        ["ytdlp.jsruntime.hint"]              = "Desde 2026 yt-dlp necesita un runtime JavaScript para extraer YouTube: sin él pierde\nformatos y algunas descargas fallan. Se incluye Deno en la carpeta del programa, sin\ntocar el sistema. Este botón solo hace falta si la carpeta se ha borrado.",

        // BrowserClearDataDialog (extended variant w/ checkboxes)
        ["browser.clear.title"]               = "Limpiar datos del navegador",
        ["browser.clear.select"]              = "Selecciona qué borrar:",
        ["browser.clear.cookies"]             = "Cookies y sesiones",
        ["browser.clear.cache"]               = "Caché (disco + memoria)",
        ["browser.clear.history"]             = "Historial de navegación",
        ["browser.clear.downloads"]           = "Historial de descargas",
        ["browser.clear.storage"]             = "LocalStorage / IndexedDB / WebSQL",
        ["browser.clear.forms"]               = "Datos de formularios",
        ["browser.clear.all"]                 = "TODO (equivale a perfil limpio)",
        ["browser.clear.btn"]                 = "Limpiar",

        // TranscribeLocalDialog / LanguageDialog strings (diálogo de idiomas)
        ["transcribe.dialog.title"]           = "Selecciona un vídeo o audio para transcribir",
        ["transcribe.dialog.filter"]          = "Vídeo/Audio|*.mp4;*.mkv;*.webm;*.mov;*.avi;*.m4v;*.flv;*.ts;*.mp3;*.m4a;*.wav;*.ogg;*.opus;*.flac|Todos los ficheros|*.*",
        ["transcribe.lang.title"]             = "Idioma de transcripción",
        ["transcribe.lang.source"]            = "Idioma del audio (origen):",
        ["transcribe.lang.target"]            = "Idioma de la transcripción (destino):",
        ["transcribe.lang.same"]              = "(misma — no traducir)",
        ["transcribe.lang.auto"]              = "Auto-detectar",

        // McpInfoDialog body text
        ["mcp.info"]                          = "MideVio incluye un servidor MCP (Model Context Protocol) que permite a un\r\nLLM (Claude Code, Cursor, etc.) usar yt-dlp / ffmpeg / transcripción Whisper.\r\n\r\nHerramientas expuestas:\r\n  • probe_url            — metadatos de un vídeo sin descargarlo\r\n  • download_video       — descarga MP4 (best / 1080p / 720p / 480p / 360p)\r\n  • download_audio       — descarga MP3 320 kbps\r\n  • download_subtitles   — subtítulos VTT en el idioma elegido\r\n  • transcribe_url       — descarga + transcribe (Whisper local o OpenRouter)\r\n  • transcribe_audio_file— transcribe un fichero local (con source_lang/target_lang)\r\n  • translate_text       — traduce un texto entre dos idiomas (NLLB-200)\r\n  • list_recent_downloads— últimos ficheros descargados\r\n  • get_settings / diagnostics — ver configuración e instalación\r\n\r\nRequiere Python 3.10+ con el paquete 'mcp' instalado:\r\n  pip install -r mcp_server\\requirements.txt",

        // Translation options pickers (SettingsForm)
        ["settings.translation_backend.auto_onnx"]    = "Auto (ONNX local, recomendado)",
        ["settings.translation_backend.cpu"]          = "Forzar CPU (ONNX)",
        ["settings.translation_backend.openrouter_tr"]= "OpenRouter (online)",
        ["settings.generation_mode"]                  = "Modo generación:",
        ["settings.generation_mode.greedy"]           = "Velocidad (greedy)",
        ["settings.generation_mode.beam"]             = "Calidad (beam search)",
        ["settings.beam_width"]                       = "Beam width:",
        ["settings.openrouter_model_tr"]              = "Modelo OpenRouter:",
        ["translator.status.model_ready"]             = "Modelo NLLB-200 listo (ONNX) ✓",
        ["translator.status.model_missing_onnx"]      = "Modelo NLLB-200 no instalado (~{0} MB)",
        ["toast.onnx_reinit"]                         = "Reiniciando motor NLLB…",
    };

    /// <summary>
    /// English texts are looked up by the same keys as the Spanish table. Because TranslateFormat
    /// passes one argument list whichever table answers, each English entry that takes arguments
    /// uses the same {n} indexes as its Spanish counterpart. "cookies.unavailable.msg" uses {0}
    /// twice, so one argument fills both places. The table uses indexer initializers, which assign
    /// instead of adding, so a repeated key does not throw and the later line replaces the earlier
    /// one. For example, "ytdlp.updating" first gets "Updating yt-dlp…" and then ends as
    /// "Updating…". "browser.clear.btn" ends as "Clear", and "browser.clear.title" ends as "Clear
    /// browsing data". The Spanish table follows the same last-assignment rule for its repeated
    /// keys.
    /// </summary>
    private static readonly Dictionary<string, string> _en = new()
    {
        // Botones genéricos
        ["btn.back"]                          = "◀",
        ["btn.forward"]                       = "▶",
        ["btn.refresh"]                       = "🔄 Reload",
        ["btn.go"]                            = "Go →",
        ["btn.stop_js"]                       = "⏸ Stop JS",
        ["btn.resume_js"]                     = "▶ Resume JS",
        ["btn.clear_browser_data"]            = "🧹 Browser data",
        ["btn.open_log"]                      = "📋 Open log",
        ["btn.add_tab"]                       = "+ Tab",
        ["btn.settings"]                      = "⚙ Settings",
        ["sidebar.media_count"]               = "Detected media: {0}",
        ["sidebar.quality"]                   = "Quality:",
        ["sidebar.audio_only"]                = "Download audio only (mp3)",
        ["sidebar.audio_only_tooltip"]        = "When enabled, only the audio is kept as mp3 — any intermediate video file is deleted.",
        ["btn.transcribe_local"]              = "📝 Transcribe local video",
        ["sidebar.auto_transcribe"]           = "Auto-transcribe",
        ["sidebar.auto_transcribe_tooltip"]   = "Generates .srt and .txt next to the downloaded audio. First run downloads Whisper Turbo (~547 MB).",
        ["btn.refresh_media"]                 = "🔄 Refresh",
        ["btn.stop_all"]                      = "⏹ Stop all",
        ["q.best"]                            = "Best",
        ["q.audio"]                           = "Audio only",

        // Cabeceras grid
        ["col.title"]                         = "Title",
        ["col.status"]                        = "Status",
        ["col.progress"]                      = "Progress",
        ["col.speed"]                         = "Speed",
        ["col.eta"]                           = "ETA",
        ["col.size"]                          = "Size",
        ["col.quality"]                       = "Quality",

        ["panel.downloads"]                   = "⬇ Download queue",
        ["panel.log"]                         = "📋 Log",
        ["btn.clear_completed"]               = "🧹 Completed",
        ["btn.clear"]                         = "Clear",

        // Menú contextual
        ["ctx.open_file"]                     = "Open file",
        ["ctx.open_folder"]                   = "Open folder",
        ["ctx.stop_live"]                     = "⏹ Stop (live recording)",
        ["ctx.cancel"]                        = "Cancel",
        ["ctx.retry"]                         = "Retry",
        ["ctx.remove"]                        = "Remove from list",
        ["ctx.clear_completed"]               = "Clear completed",
        ["ctx.clear_all"]                     = "Clear ALL",
        ["ctx.transcribe_again"]              = "📝 Re-transcribe with another language...",
        ["ctx.translate_to"]                  = "🌐 Translate transcription to...",

        // Status bar
        ["status.ready"]                      = "Ready",
        ["status.no_active_dl"]               = "No active downloads",
        ["dlg.stop_all.title"]                = "Stop all downloads",
        ["dlg.stop_all.msg"]                  = "{0} download(s) in progress.\n\nYes — Stop all and keep partial files (you can resume/convert what was downloaded).\nNo — Stop all and discard (clean cancel).\nCancel — Do nothing.",
        ["dlg.stop_all.stopped"]              = "Stopped {0} downloads",

        // Settings dialog
        ["settings.title"]                    = "⚙ Settings — MideVio",
        ["settings.output_dir"]               = "Output folder:",
        ["settings.api_key"]                  = "API Key:",
        ["settings.model"]                    = "Model:",
        ["settings.max_concurrent"]           = "Max. concurrent:",
        ["settings.section_youtube"]          = "── YouTube ──",
        ["settings.subs_default"]             = "Download subtitles by default",
        ["settings.transcribe_default"]       = "Transcribe audio by default (requires OpenRouter)",
        ["settings.sub_lang"]                 = "Subtitle language:",
        ["settings.browser_cookies"]          = "Browser cookies:",
        ["settings.cookies_hint"]             = "Avoids 'Sign in to confirm you're not a bot'",
        ["settings.cookies_warning"]          = "⚠ If yt-dlp says \"Could not copy cookie database\" the browser is open and\n    its DB is locked. Close it completely (system tray too) or pick another\n    browser here.",
        ["settings.mcp_cmd"]                  = "Install command:",
        ["settings.mcp_copy"]                 = "📋 Copy",
        ["settings.mcp_open_folder"]          = "📂 Open MCP folder",
        ["settings.section_language"]         = "── Language ──",
        ["settings.language"]                 = "Language:",
        ["settings.lang.auto"]                = "Auto (Windows)",
        ["settings.lang.es"]                  = "Spanish",
        ["settings.lang.en"]                  = "English",
        ["settings.lang.note"]                = "Takes effect when the app restarts.",
        ["btn.save"]                          = "💾 Save",
        ["btn.cancel"]                        = "Cancel",
        ["btn.ok"]                            = "OK",
        ["msg.config_saved"]                  = "Settings saved",

        ["phase.queuing"]                     = "Queued",
        ["phase.dl_video"]                    = "Downloading video",
        ["phase.dl_audio"]                    = "Downloading audio",
        ["phase.convert_mp3"]                 = "Converting to mp3",
        ["phase.merge_va"]                    = "Merging video + audio",
        ["phase.convert_video"]               = "Converting video",
        ["phase.dl_subs"]                     = "Downloading subtitles",
        ["phase.transcribe"]                  = "Transcribing audio",
        ["phase.transcribe_local"]            = "Transcribing (local)",
        ["phase.translate"]                   = "Translating → {0}",
        ["phase.translate_loading"]           = "Loading translation model…",
        ["phase.extracting_audio"]            = "Extracting audio",
        ["phase.prepare_wav"]                 = "Preparing audio (16 kHz)",

        ["settings.transcribe_backend"]       = "Use:",
        ["settings.transcribe_backend.local"] = "Local (Whisper Turbo)",
        ["settings.transcribe_backend.openrouter"] = "OpenRouter (cloud)",
        ["settings.whisper_model"]            = "Whisper model:",
        ["settings.whisper_language"]         = "Transcription language:",
        ["settings.whisper_download"]         = "📥 Download / reinstall",
        ["settings.whisper_remove"]           = "🗑 Delete installed binary",
        ["settings.whisper_status"]           = "Whisper: {0}",
        ["settings.whisper.not_installed"]    = "not installed",
        ["settings.whisper.installed"]        = "installed ({0}, {1})",
        ["dlg.whisper_install.title"]         = "Install local Whisper",
        ["dlg.whisper_install.msg"]           = "Auto-transcribe requires downloading Whisper Turbo (~{0} MB on first use).\n\nDownload now?",
        ["dlg.whisper_build.title"]           = "NVIDIA GPU detected",
        ["dlg.whisper_build.msg"]             = "Found a {0}.\n\nThe GPU (CUDA) build transcribes much faster but is a ~670 MB download; it bundles everything needed, so the CUDA Toolkit is not required.\n\nThe CPU build is ~8 MB.\n\nYou can switch at any time in Settings → Hardware.",
        ["dlg.whisper_build.gpu"]             = "Use GPU — CUDA (~670 MB)",
        ["dlg.whisper_build.cpu"]             = "Use CPU (~8 MB)",
        ["dlg.whisper_reinstall.msg"]         = "Whisper {0} is already installed. Reinstall anyway?",
        ["dlg.whisper_remove.msg"]            = "The whisper-cli binary will be deleted (downloaded models are kept).\n\nContinue?",
        ["dlg.whisper.downloading"]           = "Downloading Whisper...",

        ["phase.embed_subs"]                  = "Embedding subtitles",
        ["phase.completed"]                   = "Completed ✓",
        ["phase.cancelling"]                  = "Cancelling…",
        ["phase.cancelled"]                   = "Cancelled",
        ["phase.error"]                       = "Error: {0}",
        ["phase.resolving_formats"]           = "Resolving formats…",
        ["phase.connecting"]                  = "Connecting…",
        ["phase.loading_whisper_model"]       = "Loading Whisper model",
        ["phase.loading_nllb_model"]          = "Loading NLLB model",
        ["phase.nllb_model_download"]         = "Downloading NLLB-200 int8 model (~900 MB) — 3-8 min depending on connection…",

        ["settings.translation_backend"]      = "NLLB backend:",
        ["settings.translation_backend.hint"] = "On modern CPUs, \"Force CPU\" usually beats the GPU with this int8 model.",
        ["settings.batch_size"]               = "Parallel segments:",
        ["settings.batch_size.hint"]          = "higher = faster, more memory",

        ["settings.group.transcribe_engine"]  = " Transcription engine ",
        ["settings.group.whisper_local"]      = " Local Whisper ",
        ["settings.group.openrouter"]         = " OpenRouter (cloud transcription) ",
        ["settings.group.nllb_general"]        = " Automatic translation (NLLB-200) ",
        ["settings.group.nllb_engine"]        = " Translation engine ",
        ["settings.group.gpus_detected"]      = " Detected graphics adapters ",
        ["settings.group.hw_translation"]     = " GPU for translation (NLLB / DirectML) ",
        ["settings.group.hw_whisper"]         = " GPU for transcription (Whisper) ",
        ["settings.group.ytdlp_binary"]       = " yt-dlp binary ",
        ["settings.group.js_runtime"]         = " JavaScript runtime (required for YouTube) ",
        ["settings.hw.redetect"]              = "🔄 Detect again",
        ["settings.hw.no_gpus"]               = "(no adapters detected)",
        ["settings.hw.gpu_for_translation"]   = "Adapter to use:",
        ["settings.hw.gpu_auto"]              = "Automatic — most powerful ({0})",
        ["settings.hw.dml_hint"]              = "Only applies when the translation engine is \"Automatic (GPU)\". Changing it reloads the model.",
        ["settings.hw.whisper_engine"]        = "Engine:",
        ["settings.hw.whisper_engine.auto"]   = "Automatic (GPU if NVIDIA present)",
        ["settings.hw.whisper_engine.cuda"]   = "Force NVIDIA GPU (CUDA)",
        ["settings.hw.whisper_engine.cpu"]    = "Force CPU",
        ["settings.hw.whisper_device"]        = "CUDA adapter:",
        ["settings.hw.installed_build"]       = "Installed build: {0}",
        ["settings.hw.build.cuda"]            = "GPU (CUDA)",
        ["settings.hw.build.cpu"]             = "CPU",
        ["settings.hw.build.none"]            = "none",
        ["settings.hw.nvidia_ok"]             = "✓ NVIDIA driver present — {0}",
        ["settings.hw.toolkit_not_needed"]    = "the CUDA build ships its own runtime, no Toolkit needed",
        ["settings.hw.no_nvidia"]             = "No NVIDIA driver: Whisper will use the CPU (an integrated GPU cannot run CUDA)",
        ["settings.hw.no_nvidia_short"]       = "(no NVIDIA card)",

        ["settings.restore_defaults"]         = "🔄 Restore default values",
        ["settings.restore_defaults.confirm_title"] = "Restore defaults",
        ["settings.restore_defaults.applied"] = "Settings restored. Click Save to apply.",
        ["settings.restore_defaults.confirm"] = "This returns the window, panels and columns to their default sizes.\n\nContinue?",
        ["settings.toast.restore_ok"]         = "Window layout restored",
        ["settings.toast.hw_redetected"]      = "Hardware re-detected",
        ["settings.lang.restart"]             = "Restart the app to apply the language everywhere",
        ["settings.saving.error"]             = "The settings could not be saved",
        ["filter.media"]                      = "Audio/video",
        ["filter.all"]                        = "All files (*.*)|*.*",

        // Settings — Maintenance section
        ["settings.maintenance_section"]                = "── Maintenance ──",

        ["toast.see_detail"]                  = "See detail",
        ["toast.transcribe_failed"]           = "Transcription failed",
        ["toast.sidecar_restarted"]           = "Translation sidecar restarted",
        ["toast.sidecar_restart_failed"]      = "Could not restart sidecar: {0}",
        ["toast.hw_redetected"]               = "Hardware re-detected: {0}",
        ["toast.jsruntime_ready"]             = "JS runtime installed — YouTube will extract every format again",
        ["toast.retry_queued"]                = "Retry queued: {0}",

        ["friendly.forbidden"]                = "The site refused the connection (403). Configure browser cookies in Settings.",
        ["friendly.sign_in"]                  = "The site asks you to sign in. Configure browser cookies in Settings.",
        ["friendly.unable_extract"]           = "The site changed. Try updating yt-dlp (Settings → yt-dlp).",
        ["friendly.no_supported_js"]          = "Missing JS runtime (Node.js/Deno) to extract this video.",
        ["friendly.timeout"]                  = "Operation timed out.",
        ["friendly.network"]                  = "Network error. Check your connection.",
        ["friendly.cookies_db"]               = "The browser is open and locked its cookie DB. Close it or pick another browser in Settings.",
        ["error.disk_full"]                   = "Disk full — free up space or change the output folder.",
        ["error.permission_denied"]           = "No write permission for that folder. Change the output folder in Settings.",

        ["status.counter"]                    = "{0} active · {1} queued · {2} completed",
        ["status.loaded"]                     = "Loaded: {0}",
        ["status.no_active_tab"]              = "No active tab",
        ["status.js_paused"]                  = "JavaScript paused on this tab (CDP)",
        ["status.js_resumed"]                 = "JavaScript resumed",
        ["status.js_not_frozen"]              = "JS was not frozen on this tab",
        ["status.detecting_media"]            = "Detecting media…",
        ["status.media_detected"]             = "Detected {0} media items",
        ["status.completed_item"]             = "Completed: {0}",
        ["status.mcp_cmd_copied"]             = "MCP command copied to clipboard",

        // QueueItemRow phase strings
        ["phase.error_short"]                 = "Error",
        ["col.action"]                        = "Action",
        ["action.retry"]                      = "⟲ Retry",
        ["action.cancel"]                     = "⏹ Cancel",
        ["action.open_folder"]                = "📂 Open",
        ["btn.download_or_queue"]             = "⬇ Download / queue",

        ["tooltip.nav.back"]                  = "Back",
        ["tooltip.nav.forward"]               = "Forward",
        ["tooltip.nav.refresh"]               = "Reload the page",
        ["tooltip.nav.stop_js"]               = "Pause JavaScript on the page (useful when it autoplays a video or blocks detection).",
        ["tooltip.nav.resume_js"]             = "Resume paused JavaScript.",
        ["tooltip.nav.clear_data"]            = "Clear cookies/cache/history of the embedded browser.",
        ["tooltip.nav.open_log"]              = "Open the persistent debug log file.",
        ["tooltip.nav.add_tab"]               = "New tab.",
        ["tooltip.nav.settings"]              = "Open Settings.",
        ["tooltip.whisper.q5_0"] = "Q5_0 — Fastest, lower quality. Recommended for modest CPU.",
        ["tooltip.whisper.q8_0"] = "Q8_0 — Intermediate quality, ~60% slower than Q5_0.",
        ["tooltip.whisper.f16"]  = "F16 — Maximum quality, much slower. Recommended with GPU.",

        ["msg.no_local_file"]     = "Local file not found — it may have been deleted or moved.",
        ["msg.no_srt"]            = "Subtitle file (.srt) not found. Use 'Re-transcribe' first to generate it.",

        ["settings.restore_defaults.confirm_msg_v2"] = "This resets all preferences (output folder, selected models, languages).\n\nIt does NOT delete already-downloaded models or history.\n\nContinue?",

        ["settings.tab.general"]        = "General",
        ["settings.tab.downloads"]      = "Downloads",
        ["settings.tab.transcription"]  = "Transcription",
        ["settings.tab.translation"]    = "Translation",
        ["settings.tab.hardware"]       = "Hardware",
        ["settings.tab.ytdlp"]          = "yt-dlp",
        ["settings.tab.mcp"]            = "MCP",
        ["common.none"]                 = "(none)",
        ["common.same"]                 = "(same)",

        ["settings.nllb.translate_auto"]   = "Auto-translate to the target language",
        ["settings.nllb.target_lang_label"]= "Default target language:",
        ["settings.nllb.download_btn"]     = "📥 Download NLLB-200 model (~600 MB)",

        ["nllb.download.title"]               = "📥 NLLB ONNX model (DirectML)",

        ["browser.clear.title"]               = "Clear browser data",
        ["browser.clear.cookies"]             = "Cookies",
        ["browser.clear.cache"]               = "Cache",
        ["browser.clear.history"]             = "History",
        ["browser.clear.btn"]                 = "🗑 Clear selected",

        ["transcribe.dialog.title"]           = "Select a video or audio file to transcribe",
        ["transcribe.dialog.filter"]          = "Video/Audio|*.mp4;*.mkv;*.avi;*.mov;*.webm;*.mp3;*.m4a;*.aac;*.flac;*.wav;*.ogg|All|*.*",

        ["cookies.unavailable.msg"]           = "Could not read the cookie database for '{0}'.\nThis usually means {0} is not installed or the profile does not exist.\n\nPermanently disable browser cookies?\n\nYes — Clears the setting; downloads will work without cookies (only affects private/age-gated videos).\nNo — Keep the setting (each download will retry with cookies first).",
        ["cookies.unavailable.title"]         = "Browser cookies unavailable",

        ["error.no_local_file"]               = "No local file associated with this download.",
        ["error.operation_failed"]            = "Error in {0}: {1}",

        ["ytdlp.not_found"]                   = "yt-dlp.exe not found",
        ["ytdlp.already_latest"]              = "yt-dlp is already up to date ({0})",
        ["ytdlp.updating"]                    = "Updating yt-dlp…",
        ["ytdlp.update_ok"]                   = "yt-dlp updated successfully",
        ["ytdlp.update_failed"]               = "Could not update yt-dlp: {0}",

        // Translation model download
        ["translator.download_confirm"]       = "Translation uses an NLLB-200 model (~{0} MB). It is only downloaded once.\n\nDownload now?",
        ["translator.download_confirm.title"] = "Install translation model",
        ["translator.download_progress.title"]= "Downloading translation model…",
        ["translator.download_error"]         = "Error downloading model:\n{0}",

        ["toast.nllb_ready"]                  = "NLLB-200 model ready",
        ["toast.overflow"]                    = "+{0} additional errors (see log)",

        ["tab.new"]                           = "New tab",
        ["page.no_title"]                     = "Untitled",
        ["whisper.model.q5"]                  = "Q5_0 (~547 MB, fast)",
        ["whisper.model.q8"]                  = "Q8_0 (~874 MB)",
        ["whisper.model.f16"]                 = "F16 (~1.6 GB)",

        ["ytdlp.btn.update"]                  = "🔄 Update yt-dlp",
        ["ytdlp.btn.redownload"]              = "⬇ Re-download yt-dlp (fallback)",
        ["ytdlp.updating"]                    = "Updating…",
        ["ytdlp.version.updating"]            = "yt-dlp: updating…",
        ["ytdlp.hint"]                        = "If \"Update\" fails with rate-limit (HTTP 403), use \"Re-download\":\ndownloads the latest yt-dlp.exe directly from the official repository\n(github.com/yt-dlp/yt-dlp) without going through the GitHub API.",
        ["ytdlp.jsruntime.install"]           = "📥 Install JS runtime (Deno, ~42 MB)",
        ["ytdlp.jsruntime.hint"]              = "Since 2026 yt-dlp needs a JavaScript runtime to extract YouTube: without one it loses\nformats and some downloads fail. Deno ships inside the program folder, leaving the\nsystem untouched. This button is only needed if that folder was deleted.",

        ["browser.clear.title"]               = "Clear browsing data",
        ["browser.clear.select"]              = "Select what to clear:",
        ["browser.clear.cookies"]             = "Cookies and sessions",
        ["browser.clear.cache"]               = "Cache (disk + memory)",
        ["browser.clear.history"]             = "Browsing history",
        ["browser.clear.downloads"]           = "Download history",
        ["browser.clear.storage"]             = "LocalStorage / IndexedDB / WebSQL",
        ["browser.clear.forms"]               = "Form data",
        ["browser.clear.all"]                 = "EVERYTHING (equivalent to a clean profile)",
        ["browser.clear.btn"]                 = "Clear",

        ["transcribe.dialog.title"]           = "Select a video or audio file to transcribe",
        ["transcribe.dialog.filter"]          = "Video/Audio|*.mp4;*.mkv;*.webm;*.mov;*.avi;*.m4v;*.flv;*.ts;*.mp3;*.m4a;*.wav;*.ogg;*.opus;*.flac|All files|*.*",

        ["transcribe.lang.title"]             = "Transcription language",
        ["transcribe.lang.source"]            = "Audio language (source):",
        ["transcribe.lang.target"]            = "Transcription language (target):",
        ["transcribe.lang.same"]              = "(same — do not translate)",
        ["transcribe.lang.auto"]              = "Auto-detect",

        ["mcp.info"]                          = "MideVio includes an MCP server (Model Context Protocol) that lets an\r\nLLM (Claude Code, Cursor, etc.) use yt-dlp / ffmpeg / Whisper transcription.\r\n\r\nExposed tools:\r\n  • probe_url            — video metadata without downloading\r\n  • download_video       — download MP4 (best / 1080p / 720p / 480p / 360p)\r\n  • download_audio       — download MP3 320 kbps\r\n  • download_subtitles   — VTT subtitles in the selected language\r\n  • transcribe_url       — download + transcribe (local Whisper or OpenRouter)\r\n  • transcribe_audio_file— transcribe a local file (with source_lang/target_lang)\r\n  • translate_text       — translate text between two languages (NLLB-200)\r\n  • list_recent_downloads— latest downloaded files\r\n  • get_settings / diagnostics — view configuration and installation\r\n\r\nRequires Python 3.10+ with the 'mcp' package installed:\r\n  pip install -r mcp_server\\requirements.txt",

        ["settings.translation_backend.auto_onnx"]    = "Auto (local ONNX, recommended)",
        ["settings.translation_backend.cpu"]          = "Force CPU (ONNX)",
        ["settings.translation_backend.openrouter_tr"]= "OpenRouter (online)",
        ["settings.generation_mode"]                  = "Generation mode:",
        ["settings.generation_mode.greedy"]           = "Speed (greedy)",
        ["settings.generation_mode.beam"]             = "Quality (beam search)",
        ["settings.beam_width"]                       = "Beam width:",
        ["settings.openrouter_model_tr"]              = "OpenRouter model:",
        ["translator.status.model_ready"]             = "NLLB-200 model ready (ONNX) ✓",
        ["translator.status.model_missing_onnx"]      = "NLLB-200 model not installed (~{0} MB)",
        ["toast.onnx_reinit"]                         = "Reinitializing NLLB engine…",
    };
}
