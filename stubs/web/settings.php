<?php
// Stand-in for the Enterprise web server: its settings, from the environment that stubs/up.sh
// (or a test) starts it with. EH_AUTH_CODE is the one auth code it accepts; EH_WEB_DATA is the
// folder that keeps its files and records.
$authCode = getenv('EH_AUTH_CODE');
$dataDir = getenv('EH_WEB_DATA');

// Answers a wrong auth code with a refusal and ends the request.
function check_auth($code) {
	global $authCode;
	if ($code !== $authCode) {
		exit('Invalid authorization code');
	}
}

// A store's SID or a date as one folder name, so that nothing reaches outside the data folder.
function folder($name) {
	return str_replace(['/', '\\', '..'], '_', $name);
}
