#!/usr/bin/python3
"""Stand-in for the outside hosts MideVio talks to (GitHub and Hugging Face downloads, the
OpenRouter API), run on this machine:  /usr/bin/python3 server.py PORT [FILES_DIR]

- GET/HEAD /HOST/PATH serves the prepared file FILES_DIR/HOST/PATH with its Content-Length.
- POST /openrouter.ai/api/v1/chat/completions answers like OpenRouter: 401 without a key;
  a request with audio is transcribed by Debian's pocketsphinx (through ffmpeg), a text request
  is translated by Debian's apertium for the language pair the request names.
"""
import base64, http.server, json, os, re, subprocess, sys, tempfile

FILES = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), "files"))
ISO3 = {"es": "spa", "en": "eng", "ca": "cat", "gl": "glg", "fr": "fra", "pt": "por", "it": "ita", "eu": "eus"}
SPHINX = "/usr/share/pocketsphinx/model/en-us/"


def transcribe(audio_b64, fmt, want_srt):
    with tempfile.TemporaryDirectory() as tmp:
        src = os.path.join(tmp, "in." + (fmt or "wav"))
        wav = os.path.join(tmp, "in16.wav")
        with open(src, "wb") as f:
            f.write(base64.b64decode(audio_b64))
        subprocess.run(["ffmpeg", "-hide_banner", "-loglevel", "error", "-y", "-i", src, "-ar", "16000", "-ac", "1", wav], check=True)
        out = subprocess.run(["pocketsphinx_continuous", "-infile", wav, "-time", "yes", "-hmm", SPHINX + "en-us",
                              "-lm", SPHINX + "en-us.lm.bin", "-dict", SPHINX + "cmudict-en-us.dict"],
                             capture_output=True, text=True, check=True).stdout
    words = []
    for line in out.splitlines():
        parts = line.split(" ")
        if len(parts) == 4 and not parts[0].startswith(("<", "[")):
            try:
                words.append((float(parts[1]), float(parts[2]), re.sub(r"\(\d+\)$", "", parts[0])))
            except ValueError:
                pass
    if not want_srt:
        return " ".join(w for _, _, w in words)
    cues = []
    for w in words:
        if not cues or len(cues[-1]) >= 7 or w[0] - cues[-1][-1][1] > 0.8:
            cues.append([])
        cues[-1].append(w)
    def t(s):
        ms = int(round(s * 1000))
        return "%02d:%02d:%02d,%03d" % (ms // 3600000, ms // 60000 % 60, ms // 1000 % 60, ms % 1000)
    return "".join("%d\n%s --> %s\n%s\n\n" % (i + 1, t(c[0][0]), t(c[-1][1]), " ".join(w for _, _, w in c)) for i, c in enumerate(cues))


def translate(text, src, tgt):
    mode = ISO3.get(src, src) + "-" + ISO3.get(tgt, tgt)
    out = subprocess.run(["apertium", "-u", mode], input=text, capture_output=True, text=True)
    if out.returncode != 0:
        raise ValueError("apertium: " + (out.stderr.strip().splitlines() or ["no mode " + mode])[0])
    return out.stdout.strip()


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("[mirror] " + (fmt % args) + "\n")

    def send(self, code, body, ctype="application/json"):
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def serve_file(self):
        path = os.path.normpath(os.path.join(FILES, self.path.split("?")[0].lstrip("/")))
        if not path.startswith(FILES) or not os.path.isfile(path):
            return self.send(404, "not found", "text/plain")
        size = os.path.getsize(path)
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(size))
        self.end_headers()
        if self.command == "GET":
            with open(path, "rb") as f:
                while True:
                    chunk = f.read(1 << 16)
                    if not chunk:
                        break
                    self.wfile.write(chunk)

    do_GET = do_HEAD = serve_file

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/openrouter.ai/api/v1/chat/completions":
            return self.send(404, json.dumps({"error": {"code": 404, "message": "Not Found"}}))
        key = (self.headers.get("Authorization") or "").replace("Bearer", "", 1).strip()
        if not key:
            return self.send(401, json.dumps({"error": {"code": 401, "message": "No auth credentials found"}}))
        try:
            req = json.loads(body)
            audio, texts = None, []
            for m in req.get("messages", []):
                content = m.get("content")
                parts = content if isinstance(content, list) else [{"type": "text", "text": content or ""}]
                for p in parts:
                    if p.get("type") == "input_audio":
                        audio = p["input_audio"]
                    elif p.get("type") == "text":
                        texts.append((m.get("role"), p.get("text", "")))
            prompt = "\n".join(t for _, t in texts)
            if audio:
                answer = transcribe(audio.get("data", ""), audio.get("format"), "srt" in prompt.lower())
            else:
                pair = re.search(r"from ([a-z]{2,3}) to ([a-z]{2,3})", prompt)
                if not pair:
                    raise ValueError("no language pair in the request")
                user = [t for r, t in texts if r == "user"]
                answer = translate(user[-1] if user else "", pair.group(1), pair.group(2))
        except Exception as e:
            return self.send(400, json.dumps({"error": {"code": 400, "message": str(e)}}))
        self.send(200, json.dumps({"id": "gen-local", "object": "chat.completion", "model": req.get("model"),
                                   "choices": [{"index": 0, "finish_reason": "stop",
                                                "message": {"role": "assistant", "content": answer}}]}))


if __name__ == "__main__":
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("mirror on http://127.0.0.1:%s serving %s" % (sys.argv[1], FILES), flush=True)
    server.serve_forever()
