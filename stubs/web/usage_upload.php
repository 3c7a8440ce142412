<?php
// Stand-in for the Enterprise web server: keeps an uploaded usage file under
// EH_WEB_DATA/usage/SID/DATE and answers with what it received.
require 'settings.php';
check_auth($_GET['auth'] ?? '');
$upload = $_FILES['file'] ?? null;
if (!$upload || $upload['error'] !== UPLOAD_ERR_OK) {
	exit('No usage file received');
}
$store = folder($_GET['store'] ?? '');
$date = folder($_GET['date'] ?? '');
$dir = "$dataDir/usage/$store/$date";
@mkdir($dir, 0777, true);
$name = basename($upload['name']);
move_uploaded_file($upload['tmp_name'], "$dir/$name");
echo "Usage data received<br />Store: $store<br />Date: $date<br />File: $name<br />Bytes: "
	. filesize("$dir/$name");
