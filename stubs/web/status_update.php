<?php
// Stand-in for the Enterprise web server: records each posted import status, one tab-separated
// line (store, md5, importDate, success, error) in EH_WEB_DATA/status.log.
require 'settings.php';
check_auth($_POST['authCode'] ?? '');
$fields = [];
foreach (['store', 'md5', 'importDate', 'success', 'error'] as $name) {
	$fields[] = str_replace(["\t", "\n"], ' ', $_POST[$name] ?? '');
}
file_put_contents("$dataDir/status.log", implode("\t", $fields) . "\n", FILE_APPEND | LOCK_EX);
echo 'Status Updated Successfully';
