<?php
// Stand-in for the Enterprise web server: sends one recipe file of the store's folder.
require 'settings.php';
check_auth($_GET['auth'] ?? '');
$file = "$dataDir/recipes/" . folder($_GET['store'] ?? '') . '/' . basename($_GET['name'] ?? '');
if (!is_file($file)) {
	http_response_code(404);
	exit('No such recipe file');
}
header('Content-Type: application/octet-stream');
readfile($file);
