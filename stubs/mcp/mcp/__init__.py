# Stand-in del paquete "mcp" (Model Context Protocol), que viene de un registro al que estas
# máquinas no llegan: sólo lo que usa mcp_server/server.py (FastMCP, @tool, run por stdio).
