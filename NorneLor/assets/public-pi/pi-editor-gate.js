// Gate between the PI editor and the account: the editor loads only after the account owns the
// page, and stores, saves and actions run only while the native bridge allows them.
(function () {
  var owned, ownedPromise = new Promise(function (resolve) { owned = resolve; }), editor = null;
  window.BLY_PUBLIC_PI_GATE = {
    waitOwnership: function () { return ownedPromise; },
    owned: function (account) { owned(account); },
    bind: function (value) { editor = value; },
    editor: function () { return editor; },
    store: function (save) { return save(); },
    action: function (run) { return function () { return editor && editor.busy() ? undefined : run.apply(this, arguments); }; },
    shouldSaveDraft: function () { return editor !== null && !editor.modal; }
  };
})();
