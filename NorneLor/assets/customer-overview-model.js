// Customer overview model of assist mode, which never runs in this program (the header never places the coach toggle), so nothing is defined here.
