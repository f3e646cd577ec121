# Stand-in del paquete "mcp" (sólo lo que llama mcp_server/server.py): FastMCP con @tool() y
# run() por stdio, que habla MCP de verdad (JSON-RPC 2.0, un mensaje por línea): initialize,
# tools/list (parámetros sacados de la firma de cada herramienta), tools/call (el resultado como
# contenido de texto; una excepción, como resultado con isError) y ping.
import inspect
import json
import sys

JSON_TYPES = {str: "string", int: "integer", float: "number", bool: "boolean", list: "array", dict: "object"}


class FastMCP:
    def __init__(self, name):
        self.name = name
        self._tools = {}

    def tool(self):
        def register(fn):
            self._tools[fn.__name__] = fn
            return fn
        return register

    def _schema(self, fn):
        props, required = {}, []
        for p in inspect.signature(fn).parameters.values():
            props[p.name] = {"type": JSON_TYPES.get(p.annotation, "string")}
            if p.default is inspect.Parameter.empty:
                required.append(p.name)
            else:
                props[p.name]["default"] = p.default
        return {"type": "object", "properties": props, "required": required}

    def _call(self, name, arguments):
        if name not in self._tools:
            raise KeyError(f"herramienta desconocida: {name}")
        try:
            result = self._tools[name](**arguments)
        except Exception as e:  # el error de una herramienta es su resultado, no el fin del servidor
            return {"content": [{"type": "text", "text": f"{type(e).__name__}: {e}"}], "isError": True}
        text = result if isinstance(result, str) else json.dumps(result, ensure_ascii=False)
        return {"content": [{"type": "text", "text": text}], "isError": False}

    def _handle(self, msg):
        method, params = msg.get("method"), msg.get("params") or {}
        if method == "initialize":
            return {"protocolVersion": params.get("protocolVersion", "2025-06-18"),
                    "capabilities": {"tools": {}}, "serverInfo": {"name": self.name, "version": "1.0.0"}}
        if method == "ping":
            return {}
        if method == "tools/list":
            return {"tools": [{"name": n, "description": inspect.getdoc(f) or "", "inputSchema": self._schema(f)}
                              for n, f in self._tools.items()]}
        if method == "tools/call":
            return self._call(params["name"], params.get("arguments") or {})
        raise LookupError(method)

    def run(self, transport="stdio"):
        for line in sys.stdin:
            if not line.strip():
                continue
            msg = json.loads(line)
            if "id" not in msg:
                continue  # notificaciones (notifications/initialized…)
            reply = {"jsonrpc": "2.0", "id": msg["id"]}
            try:
                reply["result"] = self._handle(msg)
            except LookupError as e:
                reply["error"] = {"code": -32601, "message": f"método desconocido: {e}"}
            except Exception as e:
                reply["error"] = {"code": -32602, "message": str(e)}
            sys.stdout.write(json.dumps(reply, ensure_ascii=False) + "\n")
            sys.stdout.flush()
