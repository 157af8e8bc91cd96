// Stand-in server, not the vendor's: the presenter's Socket.IO channel relay (namespace
// "/control-model"), the sign-in service (a purchase check that always answers 0, "not bought")
// and the asset bundle host (files under public/ served by their web path).
// Port: the PORT environment variable or the first argument.
const http = require('http');
const fs = require('fs');
const path = require('path');
const { Server } = require('socket.io');

const port = Number(process.env.PORT || process.argv[2] || 3000);
const root = path.join(__dirname, 'public');

const server = http.createServer((req, res) => {
  if (req.method === 'POST' && req.url.startsWith('/ValidateUserVRAR.php')) {
    req.resume();
    req.on('end', () => res.end('0'));
    return;
  }
  const file = path.join(root, path.normalize(decodeURIComponent(req.url.split('?')[0])));
  if (req.method === 'GET' && file.startsWith(root + path.sep) && fs.existsSync(file) && fs.statSync(file).isFile()) {
    fs.createReadStream(file).pipe(res);
    return;
  }
  res.statusCode = 404;
  res.end('Not Found');
});

// "join" puts the socket in that room; every other event goes to the other sockets of its rooms.
new Server(server).of('/control-model').on('connection', (socket) => {
  socket.onAny((event, ...args) => {
    if (event === 'join') return socket.join(String(args[0]));
    const rooms = [...socket.rooms].filter((room) => room !== socket.id);
    if (rooms.length > 0) socket.to(rooms).emit(event, ...args);
  });
});

server.listen(port, '127.0.0.1', () => console.log(`stub server listening on 127.0.0.1:${port}`));
