// Assist panel rules: assist mode never runs in this program (the header never places the coach toggle), so nothing is defined here.
