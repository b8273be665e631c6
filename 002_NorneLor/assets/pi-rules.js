// PI capture rules: the field names read from a chat.
window.BLY_PI_RULES = ["name", "phone", "address", "country"];
