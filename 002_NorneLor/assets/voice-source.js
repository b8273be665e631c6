// Voice source: the audio of a chat voice message as a data URL.
window.BLY_VOICE_SOURCE = function (audio) { return fetch(audio.src).then(function (r) { return r.blob(); }); };
