<?php
/*
 * Stand-in for the ERP server's backup endpoint, served by PHP's built-in server:
 *   BACKUP_TOKEN=... php -S 127.0.0.1:8080 -t stubs/server
 * Every request needs "Authorization: Bearer <BACKUP_TOKEN>", else it gets 401. With ?test=1 it
 * only confirms access; otherwise it dumps the PostgreSQL database that the standard PG*
 * environment variables name with pg_dump (custom format) and sends the file. A failed dump
 * answers 500 with pg_dump's message.
 */
$token = getenv('BACKUP_TOKEN');
$auth = $_SERVER['HTTP_AUTHORIZATION'] ?? '';
if ($token === false || $token === '' || !hash_equals('Bearer ' . $token, $auth)) {
    http_response_code(401);
    echo "Unauthorized\n";
    exit;
}
if (isset($_GET['test'])) {
    echo "OK\n";
    exit;
}

$file = tempnam(sys_get_temp_dir(), 'dump');
exec('pg_dump --format=custom --file=' . escapeshellarg($file) . ' 2>&1', $output, $status);
if ($status !== 0) {
    unlink($file);
    http_response_code(500);
    header('Content-Type: text/plain; charset=utf-8');
    echo implode("\n", $output), "\n";
    exit;
}

// pg_dump takes the database from PGDATABASE, else from PGUSER, else from the system user.
$database = getenv('PGDATABASE') ?: (getenv('PGUSER') ?: get_current_user());
header('Content-Type: application/octet-stream');
header('Content-Disposition: attachment; filename="backup_' . $database . '_' . date('Y-m-d_His') . '.backup"');
header('Content-Length: ' . filesize($file));
readfile($file);
unlink($file);
