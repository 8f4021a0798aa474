#!/bin/sh
# Sends a hold-flag file to SPN: ftpspn.sh <file> <name on the server>, run from this folder. The FTP server
# and its login are the "FTP Server", "FTP User" and "FTP Password" settings of the site's Web.config.
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" ../Web.config; }
curl -sS -T "$1" --user "$(setting 'FTP User'):$(setting 'FTP Password')" "ftp://$(setting 'FTP Server')/$2" 2>&1 &&
    echo "Sent $1 as $2"
