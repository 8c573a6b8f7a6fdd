// Stand-in for the game's server: answers GET /health with 200 on 127.0.0.1:MMU_BACKEND_PORT
// until it is stopped. On starting it writes 100 numbered lines to each of its two streams at
// once, as a busy server's log does.
import http from "node:http";

const port = Number(process.env.MMU_BACKEND_PORT);
http.createServer((req, res) => {
  res.writeHead(req.method === "GET" && req.url === "/health" ? 200 : 404);
  res.end();
}).listen(port, "127.0.0.1", () => {
  for (let i = 1; i <= 100; i++) { console.log("out " + i); console.error("err " + i); }
  console.log("listening on 127.0.0.1:" + port);
});
