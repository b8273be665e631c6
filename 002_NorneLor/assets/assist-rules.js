// Assistant panel rules: the reply assistance kinds offered.
window.BLY_ASSIST_RULES = ["overview", "country", "customer"];
