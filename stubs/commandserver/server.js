// Stand-in for the socket.io command server (a server that commands other machines).
// Greets each hub that connects with "welcome" and prints each "service_status" frame it relays.
// Usage: node server.js [port], 3000 by default, on 127.0.0.1.
const http = require('http');
const { Server } = require('socket.io');

const port = Number(process.argv[2] || 3000);
const server = http.createServer();
const io = new Server(server);

io.on('connection', (socket) => {
  console.log('hub conectado: ' + socket.id);
  socket.emit('welcome', { msg: 'Bienvenido al servidor de comandos' });
  socket.on('service_status', (data) => console.log('service_status ' + JSON.stringify(data)));
});

server.listen(port, '127.0.0.1', () => console.log('Servidor de comandos en el puerto ' + port));
