#!/bin/sh
# Stand-in for /usr/local/sbin/set_hostname.sh: records its arguments and changes nothing (record.sh).
. "$(dirname "$0")/record.sh"
