# Stand-in del paquete "mcp": ver mcp/__init__.py.
