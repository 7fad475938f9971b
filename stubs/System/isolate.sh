#!/bin/sh
# Runs a command on the system stand-ins, in a private mount namespace, so that nothing the program
# does reaches this machine's system:
#
#     isolate.sh INSTALL SCRATCH COMMAND...
#
# INSTALL, the folder that holds bin/ and Apps/, is seen as /opt/Backend (its Inbox/ gets the flags).
# SCRATCH holds the stand-in system: sbin/ (a copy of the script stand-ins, seen as /usr/local/sbin),
# sdcard/ (/mnt/sdcard, seen as mounted), home/ (/home, with the kiosk users' wayfire.ini), sys/
# (/sys/block, /sys/class/block and /sys/bus, filled by devices.sh), udev/ (/run/udev) and calls.log,
# where every stand-in records its call. sudo, reboot and systemctl come first on PATH.
set -e
here=$(cd "$(dirname "$0")" && pwd)
install=$(cd "$1" && pwd)
mkdir -p "$2"
scratch=$(cd "$2" && pwd)
shift 2
[ -d "$scratch/sbin" ] || cp -r "$here/sbin" "$scratch/sbin"
mkdir -p "$scratch/sdcard" "$scratch/sys/block" "$scratch/sys/class/block" "$scratch/sys/bus/usb/devices" "$scratch/udev/data"
for user in vb appuser; do
    mkdir -p "$scratch/home/$user/.config"
    [ -f "$scratch/home/$user/.config/wayfire.ini" ] || printf '[core]\nplugins=autostart\n' > "$scratch/home/$user/.config/wayfire.ini"
done
touch "$scratch/calls.log"
export PATH="$here/bin:$PATH" STANDIN_CALLS="$scratch/calls.log"
[ "$(id -u)" = 0 ] && user_ns="" || user_ns="-r"
exec unshare $user_ns -m sh -ec '
    s=$1; i=$2; shift 2
    # /opt, /mnt and /run stay as they are, with the stand-in folders laid over them.
    for d in opt mnt run; do
        mkdir -p "$s/.overlay/$d/upper" "$s/.overlay/$d/work"
        mount -t overlay overlay -o "lowerdir=/$d,upperdir=$s/.overlay/$d/upper,workdir=$s/.overlay/$d/work" "/$d"
    done
    mkdir -p /opt/Backend /mnt/sdcard /run/udev
    mount --bind "$i" /opt/Backend
    mount --bind "$s/sdcard" /mnt/sdcard
    mount --bind "$s/udev" /run/udev
    mount --bind "$s/home" /home
    mount --bind "$s/sbin" /usr/local/sbin
    for d in block class/block bus; do mount --bind "$s/sys/$d" "/sys/$d"; done
    exec "$@"' sh "$scratch" "$install" "$@"
