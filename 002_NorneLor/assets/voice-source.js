// Voice source: the audio of a chat voice message as the host takes it, decoded by the browser
// and written as 16 kHz, 16-bit mono WAV in base64.
window.BLY_VOICE_SOURCE = async function (audio) {
  var encoded = await (await fetch(audio.src)).arrayBuffer();
  var decoded = await new OfflineAudioContext(1, 1, 16000).decodeAudioData(encoded);
  var context = new OfflineAudioContext(1, Math.max(1, Math.ceil(decoded.duration * 16000)), 16000), source = context.createBufferSource();
  source.buffer = decoded;
  source.connect(context.destination);
  source.start();
  var samples = (await context.startRendering()).getChannelData(0), wav = new DataView(new ArrayBuffer(44 + samples.length * 2));
  [[0, "RIFF"], [8, "WAVE"], [12, "fmt "], [36, "data"]].forEach(function (tag) { for (var i = 0; i < 4; i++) wav.setUint8(tag[0] + i, tag[1].charCodeAt(i)); });
  wav.setUint32(4, 36 + samples.length * 2, true);
  wav.setUint32(16, 16, true); wav.setUint16(20, 1, true); wav.setUint16(22, 1, true);
  wav.setUint32(24, 16000, true); wav.setUint32(28, 32000, true); wav.setUint16(32, 2, true); wav.setUint16(34, 16, true);
  wav.setUint32(40, samples.length * 2, true);
  samples.forEach(function (s, i) { wav.setInt16(44 + i * 2, Math.max(-1, Math.min(1, s)) * 32767, true); });
  var bytes = new Uint8Array(wav.buffer), text = "";
  for (var i = 0; i < bytes.length; i += 32768) text += String.fromCharCode.apply(null, bytes.subarray(i, i + 32768));
  return btoa(text);
};
