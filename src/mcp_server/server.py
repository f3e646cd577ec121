"""Servidor MCP (Model Context Protocol) de MideVio, por stdio.

Un cliente MCP lo arranca como `python "<carpeta de MideVio>/mcp_server/server.py"`. Usa lo que
el programa tiene instalado y guardado: tools/yt-dlp.exe y tools/ffmpeg junto al exe, los
ajustes (settings.json) y las instalaciones de Whisper y NLLB de la carpeta de datos
(LocalApplicationData/MideVio). Traduce a través del modo consola del propio MideVio.exe.
"""
import base64
import json
import os
import re
import subprocess
import sys
import tempfile
import urllib.error
import urllib.request
from pathlib import Path

from mcp.server.fastmcp import FastMCP

APP_DIR = Path(__file__).resolve().parent.parent
TOOLS = APP_DIR / "tools"
WINDOWS = os.name == "nt"
DATA_DIR = (Path(os.environ.get("LOCALAPPDATA", "")) if WINDOWS
            else Path(os.environ.get("XDG_DATA_HOME") or Path.home() / ".local" / "share")) / "MideVio"
QUALITIES = ("best", "1080p", "720p", "480p", "360p")
NLLB_FILES = ("encoder_model_quantized.onnx", "decoder_model_merged_quantized.onnx", "tokenizer.json")

mcp = FastMCP("midevio")


def settings():
    path = DATA_DIR / "settings.json"
    s = json.loads(path.read_text(encoding="utf-8-sig")) if path.exists() else {}
    s.setdefault("OutputDirectory", str(Path.home() / "Downloads" / "MideVio"))
    s.setdefault("TranscribeBackend", "local")
    s.setdefault("WhisperModelVariant", "q5_0")
    s.setdefault("OpenRouterModel", "openai/whisper-large-v3")
    return s


def run(exe, *args):
    """Ejecuta una herramienta; un .exe de .NET va con mono fuera de Windows. Error si falla."""
    exe = str(exe)
    if not os.path.exists(exe):
        raise RuntimeError(f"no está instalado: {exe}")
    cmd = [exe, *map(str, args)]
    if not WINDOWS and open(exe, "rb").read(2) == b"MZ":
        cmd.insert(0, "mono")
    p = subprocess.run(cmd, capture_output=True, text=True, encoding="utf-8", errors="replace")
    if p.returncode != 0:
        lines = [l for l in (p.stderr + p.stdout).splitlines() if l.strip()]
        raise RuntimeError(next((l for l in lines if l.startswith("ERROR")), lines[-1] if lines else f"código {p.returncode}"))
    return p.stdout


def ytdlp(*args):
    return run(TOOLS / "yt-dlp.exe", "--no-playlist", "--no-warnings", "--ffmpeg-location", TOOLS / "ffmpeg", *args)


def download(url, *args):
    out = Path(settings()["OutputDirectory"])
    out.mkdir(parents=True, exist_ok=True)
    printed = ytdlp("-P", out, "-o", "%(title).150B [%(id)s].%(ext)s", "--print", "after_move:filepath", *args, url)
    return printed.strip().splitlines()[-1]


def console(*args):
    """El modo consola de MideVio (una línea JSON)."""
    answer = json.loads(run(APP_DIR / "MideVio.exe", *args).strip().splitlines()[-1])
    if not answer.get("ok"):
        raise RuntimeError(answer.get("error", "error"))
    return answer


def whisper_engine():
    found = sorted((DATA_DIR / "whisper" / "bin").rglob("whisper-cli.exe"))
    return found[0] if found else None


def whisper_model(variant):
    name = "ggml-large-v3-turbo.bin" if variant == "f16" else f"ggml-large-v3-turbo-{variant}.bin"
    return DATA_DIR / "whisper" / "models" / name


def openrouter(payload, key):
    url = "https://openrouter.ai/api/v1/chat/completions"
    mirror = os.environ.get("MIDEVIO_MIRROR")
    if mirror:
        url = mirror.rstrip("/") + "/" + url.split("://", 1)[1]
    req = urllib.request.Request(url, json.dumps(payload).encode(), {"Content-Type": "application/json", "Authorization": "Bearer " + key})
    try:
        with urllib.request.urlopen(req, timeout=300) as resp:
            return json.load(resp)["choices"][0]["message"]["content"]
    except urllib.error.HTTPError as e:
        body = e.read().decode("utf-8", "replace")
        try:
            body = json.loads(body)["error"]["message"]
        except (ValueError, KeyError, TypeError):
            pass
        raise RuntimeError(f"OpenRouter {e.code}: {body}")


@mcp.tool()
def probe_url(url: str) -> dict:
    """Metadatos de un vídeo (título, duración, formatos) sin descargarlo."""
    info = json.loads(ytdlp("-J", url))
    return {"title": info.get("title"), "duration": info.get("duration"), "extractor": info.get("extractor"),
            "formats": [{k: f.get(k) for k in ("format_id", "ext", "height", "vcodec", "acodec", "filesize")}
                        for f in info.get("formats") or []]}


@mcp.tool()
def download_video(url: str, quality: str = "best") -> str:
    """Descarga el vídeo en MP4 (best / 1080p / 720p / 480p / 360p) en la carpeta de salida."""
    if quality not in QUALITIES:
        raise ValueError(f"calidad no válida: {quality} ({' / '.join(QUALITIES)})")
    h = quality[:-1]
    fmt = "bv*+ba/b" if quality == "best" else f"bv*[height<={h}]+ba/b[height<={h}]/b"
    return download(url, "-f", fmt, "--merge-output-format", "mp4", "--remux-video", "mp4")


@mcp.tool()
def download_audio(url: str) -> str:
    """Descarga el audio en MP3 de 320 kbps en la carpeta de salida."""
    return download(url, "-f", "ba/b", "-x", "--audio-format", "mp3", "--audio-quality", "320K")


@mcp.tool()
def download_subtitles(url: str, lang: str = "es") -> list:
    """Descarga los subtítulos VTT en ese idioma (sin el vídeo)."""
    out = Path(settings()["OutputDirectory"])
    out.mkdir(parents=True, exist_ok=True)
    before = set(out.glob("*.vtt"))
    ytdlp("-P", out, "-o", "%(title).150B [%(id)s].%(ext)s", "--skip-download", "--write-subs", "--write-auto-subs",
          "--sub-langs", lang, "--sub-format", "vtt", "--convert-subs", "vtt", url)
    files = sorted(str(f) for f in set(out.glob("*.vtt")) - before)
    if not files:
        raise RuntimeError(f"no hay subtítulos en '{lang}' para {url}")
    return files


@mcp.tool()
def transcribe_audio_file(path: str, source_lang: str = "auto", target_lang: str = "") -> dict:
    """Transcribe un fichero local a .srt/.txt junto a él (Whisper local u OpenRouter, según los
    ajustes) y traduce el .srt si target_lang es otro idioma."""
    media = Path(path).resolve()
    if not media.is_file():
        raise FileNotFoundError(f"no existe: {path}")
    s = settings()
    base = media.with_suffix("")
    with tempfile.TemporaryDirectory() as tmp:
        wav = Path(tmp) / "audio.wav"
        run(TOOLS / "ffmpeg" / "ffmpeg.exe", "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-i", media,
            "-vn", "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", wav)
        if s["TranscribeBackend"] == "openrouter":
            prompt = "Transcribe this audio" + ("" if source_lang == "auto" else f" (language: {source_lang})") + \
                     ". Reply only with the transcription as SubRip (SRT) subtitles with timestamps."
            srt = openrouter({"model": s["OpenRouterModel"], "messages": [{"role": "user", "content": [
                {"type": "text", "text": prompt},
                {"type": "input_audio", "input_audio": {"data": base64.b64encode(wav.read_bytes()).decode(), "format": "wav"}}]}]},
                s.get("OpenRouterApiKey") or "")
            srt = re.sub(r"^```[a-z]*\s*|\s*```$", "", srt.strip()).strip() + "\n"
            Path(f"{base}.srt").write_text(srt, encoding="utf-8")
            text = [l.strip() for l in srt.splitlines() if l.strip() and "-->" not in l and not l.strip().isdigit()]
            Path(f"{base}.txt").write_text("\n".join(text) + "\n", encoding="utf-8")
        else:
            engine, model = whisper_engine(), whisper_model(s["WhisperModelVariant"])
            if engine is None or not model.exists():
                raise RuntimeError(f"Whisper {s['WhisperModelVariant']} no está instalado (Ajustes → Transcripción)")
            run(engine, "-m", model, "-f", wav, "-l", source_lang, "-of", base, "-osrt", "-otxt")
    result = {"srt": f"{base}.srt", "txt": f"{base}.txt"}
    if target_lang and target_lang not in ("auto", source_lang):
        translated = console("--translate-srt", "--from", "en" if source_lang == "auto" else source_lang,
                             "--to", target_lang, "--in", result["srt"])
        result.update(translated_srt=str(base.parent / translated["srt"]), translated_txt=str(base.parent / translated["txt"]))
    return result


@mcp.tool()
def transcribe_url(url: str, source_lang: str = "auto", target_lang: str = "") -> dict:
    """Descarga el audio y lo transcribe (y traduce) como transcribe_audio_file."""
    audio = download_audio(url)
    return {"audio": audio, **transcribe_audio_file(audio, source_lang, target_lang)}


@mcp.tool()
def translate_text(text: str, source_lang: str, target_lang: str) -> str:
    """Traduce un texto con el traductor elegido en los ajustes (NLLB-200 local u OpenRouter)."""
    with tempfile.TemporaryDirectory() as tmp:
        src, dst = Path(tmp) / "in.txt", Path(tmp) / "out.txt"
        src.write_text(text, encoding="utf-8")
        console("--translate-text", "--from", source_lang, "--to", target_lang, "--in", src, "--out", dst)
        return dst.read_text(encoding="utf-8-sig")


@mcp.tool()
def list_recent_downloads(limit: int = 10) -> list:
    """Los últimos ficheros de la carpeta de salida, del más nuevo al más viejo."""
    out = Path(settings()["OutputDirectory"])
    files = sorted((f for f in out.iterdir() if f.is_file()), key=lambda f: f.stat().st_mtime, reverse=True) if out.is_dir() else []
    return [{"name": f.name, "path": str(f), "size": f.stat().st_size} for f in files[:limit]]


@mcp.tool()
def get_settings() -> dict:
    """Los ajustes guardados de MideVio, con la clave de la API enmascarada."""
    s = settings()
    if s.get("OpenRouterApiKey"):
        s["OpenRouterApiKey"] = s["OpenRouterApiKey"][:6] + "…"
    return s


@mcp.tool()
def diagnostics() -> dict:
    """Qué está instalado (yt-dlp, ffmpeg, Whisper, NLLB, Deno) y dónde."""
    def where(p):
        return {"installed": p is not None and Path(p).exists(), "path": str(p) if p else None}
    variant = settings()["WhisperModelVariant"]
    nllb = DATA_DIR / "nllb-onnx"
    return {"yt-dlp": where(TOOLS / "yt-dlp.exe"), "ffmpeg": where(TOOLS / "ffmpeg" / "ffmpeg.exe"),
            "whisper_engine": where(whisper_engine()), f"whisper_model_{variant}": where(whisper_model(variant)),
            "nllb": {"installed": all((nllb / f).exists() for f in NLLB_FILES), "path": str(nllb)},
            "deno": where(TOOLS / "deno" / "deno.exe")}


if __name__ == "__main__":
    mcp.run()
