// Stand-in for the install folder's browser connector (server/web-cad-connector.mjs), the native messaging side of
// the extension. It reads the browser's framed messages from stdin (4-byte little-endian length, then UTF-8 JSON)
// and answers each with one framed message holding the extension's origin and the message received.
const origin = process.argv[2];
let buffer = Buffer.alloc(0);
process.stdin.on('data', chunk => {
  buffer = Buffer.concat([buffer, chunk]);
  while (buffer.length >= 4 && buffer.length >= 4 + buffer.readUInt32LE(0)) {
    const length = buffer.readUInt32LE(0);
    const message = JSON.parse(buffer.subarray(4, 4 + length).toString('utf8'));
    buffer = buffer.subarray(4 + length);
    const reply = Buffer.from(JSON.stringify({ origin, message }), 'utf8'), head = Buffer.alloc(4);
    head.writeUInt32LE(reply.length);
    process.stdout.write(Buffer.concat([head, reply]));
  }
});
