// Stand-in for the SMTP server that upload_logs mails the logs to (a server that can't be had here).
// Port 587 on 127.0.0.1 with STARTTLS, any login taken. At start it makes its certificate, cert.pem
// beside this file, for localhost: the hub trusts it through SSL_CERT_FILE. Each message is kept in a
// folder of its own under mail/: message.eml, envelope.json and its attachments.
// Usage: node server.js [port]
const { execFileSync } = require('child_process');
const fs = require('fs');
const path = require('path');
const { SMTPServer } = require('smtp-server');
const { simpleParser } = require('mailparser');

const port = Number(process.argv[2] || 587);
const key = path.join(__dirname, 'key.pem');
const cert = path.join(__dirname, 'cert.pem');
const mail = path.join(__dirname, 'mail');

execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '30', '-keyout', key, '-out', cert,
  '-subj', '/CN=localhost', '-addext', 'subjectAltName=DNS:localhost,IP:127.0.0.1'], { stdio: 'ignore' });

const server = new SMTPServer({
  key: fs.readFileSync(key),
  cert: fs.readFileSync(cert),
  onAuth(auth, session, callback) {
    callback(null, { user: auth.username });
  },
  onData(stream, session, callback) {
    const chunks = [];
    stream.on('data', (chunk) => chunks.push(chunk));
    stream.on('end', async () => {
      const raw = Buffer.concat(chunks);
      const folder = path.join(mail, Date.now() + '-' + session.id);
      fs.mkdirSync(folder, { recursive: true });
      fs.writeFileSync(path.join(folder, 'message.eml'), raw);
      fs.writeFileSync(path.join(folder, 'envelope.json'), JSON.stringify(session.envelope));
      const parsed = await simpleParser(raw);
      for (const attachment of parsed.attachments) {
        fs.writeFileSync(path.join(folder, path.basename(attachment.filename || 'attachment')), attachment.content);
      }
      console.log('mensaje de ' + session.envelope.mailFrom.address + ' guardado en ' + folder);
      callback();
    });
  },
});

server.listen(port, '127.0.0.1', () => console.log('SMTP en el puerto ' + port + ', certificado en ' + cert));
