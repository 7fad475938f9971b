#!/bin/sh
# Stand-in for /usr/local/sbin/set_ip_settings.sh: records its arguments and changes nothing (record.sh).
. "$(dirname "$0")/record.sh"
