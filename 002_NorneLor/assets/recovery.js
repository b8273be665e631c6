// Recovery scope of the four-column compose and the recovery board: each chat opened is a new
// generation, sent to the host as coach-scope and four-scope; both send their requests, tagged
// with it, through ask.
(function () {
  var chat = window.BLY_CHAT, key = null, next = 0;
  var scope = window.BLY_RECOVERY = {
    generation: 0,
    // Sends a coach-request or four-request for op and returns its id.
    ask: function (type, op, data) {
      scope.check();
      var id = "r" + ++next;
      chat.post({ type: type, id: id, op: op, generation: scope.generation, data: data });
      return id;
    },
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
