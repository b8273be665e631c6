// Recovery scope of the four-column compose and the recovery board: each chat opened is a new
// generation, sent to the host as coach-scope and four-scope; both tag their requests with it.
(function () {
  var chat = window.BLY_CHAT, key = null;
  var scope = window.BLY_RECOVERY = {
    generation: 0,
    check: function () {
      if (chat.key() === key) return;
      key = chat.key();
      scope.generation++;
      chat.post({ type: "coach-scope", generation: scope.generation });
      chat.post({ type: "four-scope", generation: scope.generation });
    }
  };
  document.addEventListener("DOMContentLoaded", function () { scope.check(); chat.watch(scope.check); });
})();
