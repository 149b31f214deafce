# stand-in for the OpenAI chat-completions service (no model can be had here):
# on 127.0.0.1, port from the argument (default 8765), it answers with the last non-empty line of the last message
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
  def do_POST(self):
    if self.path != "/v1/chat/completions":
      self.send_error(404)
      return
    body = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
    lines = [l for l in body["messages"][-1]["content"].splitlines() if l.strip()]
    reply = {"choices": [{"message": {"role": "assistant", "content": lines[-1] if lines else ""}}]}
    data = json.dumps(reply).encode()
    self.send_response(200)
    self.send_header("Content-Type", "application/json")
    self.send_header("Content-Length", str(len(data)))
    self.end_headers()
    self.wfile.write(data)


HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Handler).serve_forever()
