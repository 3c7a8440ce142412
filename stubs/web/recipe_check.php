<?php
// Stand-in for the Enterprise web server: lists the recipe files kept for a store (in
// EH_WEB_DATA/recipes/SID) as RecipeSet elements, each with a location to recipe_download.php.
require 'settings.php';
check_auth($_GET['auth'] ?? '');
$url = 'http://' . $_SERVER['HTTP_HOST'] . '/recipe_download.php?name=';
header('Content-Type: text/xml');
echo "<?xml version=\"1.0\"?>\n<RecipeSets>\n";
$dir = "$dataDir/recipes/" . folder($_GET['store'] ?? '');
foreach (is_dir($dir) ? array_diff(scandir($dir), ['.', '..']) : [] as $name) {
	printf("\t<RecipeSet name=\"%s\" activeDate=\"%s\" location=\"%s\" />\n",
		htmlspecialchars($name), date('Y-m-d H:i:s', filemtime("$dir/$name")),
		htmlspecialchars($url . rawurlencode($name)));
}
echo "</RecipeSets>\n";
