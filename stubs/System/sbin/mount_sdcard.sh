#!/bin/sh
# Stand-in for /usr/local/sbin/mount_sdcard.sh: records its arguments and changes nothing (record.sh).
. "$(dirname "$0")/record.sh"
