// Customer overview model: the overview fields, and the save message for one of them, made
// against the chat's customerRevision as the host checks it. A manual value needs its source;
// "auto" hands the field back to automatic reading.
window.BLY_OVERVIEW = {
  fields: ["added_at", "contact_phone", "name", "country", "needs", "last_contact_at", "sales_stage"],
  save: function (request, chat, field, value, source, auto) {
    return { type: "assist-overview-save", request: request, id: chat.id, expected: chat.customerRevision || 0,
      item: { field: field, value: value, source: source, mode: auto ? "auto" : "manual" } };
  }
};
