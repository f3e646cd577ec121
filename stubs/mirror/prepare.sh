#!/usr/bin/env bash
# Lays out files/ for the mirror stand-in (server.py): what the program downloads from GitHub
# and Hugging Face, under the same HOST/PATH. Usage: bash stubs/mirror/prepare.sh
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(cd "$here/../.." && pwd)"
files="$here/files"
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT

# Whisper engine: the stand-in of stubs/whisper under the release asset names (CPU and CUDA builds).
rel="$files/github.com/ggml-org/whisper.cpp/releases/download/v1.7.6"
mkdir -p "$rel"
dotnet build "$root/stubs/whisper/whisper-cli.csproj" -nologo -v q -o "$work/whisper/Release" >/dev/null
for asset in whisper-bin-x64.zip whisper-cublas-12.4.0-bin-x64.zip; do
  (cd "$work/whisper" && rm -f "$rel/$asset" && /usr/bin/python3 -m zipfile -c "$rel/$asset" Release)
done

# Whisper models: blank placeholders under each model name.
models="$files/huggingface.co/ggerganov/whisper.cpp/resolve/main"
mkdir -p "$models"
for m in ggml-large-v3-turbo-q5_0.bin ggml-large-v3-turbo-q8_0.bin ggml-large-v3-turbo.bin; do
  head -c 4096 /dev/zero > "$models/$m"
done

# yt-dlp.exe: a copy of Debian's yt-dlp.
ytdlp="$files/github.com/yt-dlp/yt-dlp/releases/latest/download"
mkdir -p "$ytdlp"
cp /usr/bin/yt-dlp "$ytdlp/yt-dlp.exe"

# Deno: the real binary from npm's package for this machine, in the Windows asset's zip.
case "$(uname -m)" in aarch64|arm64) pkg=@deno/linux-arm64-glibc ;; *) pkg=@deno/linux-x64-glibc ;; esac
deno="$files/github.com/denoland/deno/releases/latest/download"
mkdir -p "$deno" "$work/deno"
if (cd "$work/deno" && npm pack "$pkg" --silent >/dev/null 2>&1); then
  tar -xzf "$work"/deno/*.tgz -C "$work/deno"
  cp "$work/deno/package/deno" "$work/deno/deno.exe"
  (cd "$work/deno" && rm -f "$deno/deno-x86_64-pc-windows-msvc.zip" && /usr/bin/python3 -m zipfile -c "$deno/deno-x86_64-pc-windows-msvc.zip" deno.exe)
else
  echo "prepare: npm pack $pkg failed; no Deno archive" >&2
fi

# NLLB model: the tiny model of stubs/nllb, under the export's paths.
if [ -f "$root/stubs/nllb/generate.py" ]; then
  nllb="$files/huggingface.co/Xenova/nllb-200-distilled-600M/resolve/main"
  mkdir -p "$nllb/onnx"
  /usr/bin/python3 "$root/stubs/nllb/generate.py" "$work/nllb"
  cp "$work"/nllb/onnx/*.onnx "$nllb/onnx/"
  find "$work/nllb" -maxdepth 1 -type f -exec cp {} "$nllb/" \;
fi
echo "prepare: files ready in $files"
