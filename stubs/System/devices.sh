#!/bin/sh
# Puts stand-in devices into the stand-in /sys and /run/udev of isolate.sh's SCRATCH folder, laid
# out as the kernel and udev show them:
#
#     devices.sh SCRATCH sdcard exfat|blank|none     the SD card reader, sda
#     devices.sh SCRATCH usb PORT boot|stick|none    a device on USB port 1-1.PORT (1 to 4):
#                                                    boot = a CM4 in boot mode, stick = a USB stick
set -e
sys="$1/sys"
case "$2" in
sdcard)
    rm -rf "$sys/block/sda" "$sys/class/block/sda" "$1/udev/data/b8:0"
    [ "$3" = none ] && exit 0
    mkdir -p "$sys/block/sda" "$sys/class/block/sda" "$1/udev/data"
    echo 8:0 > "$sys/class/block/sda/dev"
    if [ "$3" = blank ]; then echo 0 > "$sys/block/sda/size"; exit 0; fi
    echo 62333952 > "$sys/block/sda/size"
    echo "E:ID_FS_TYPE=exfat" > "$1/udev/data/b8:0"
    ;;
usb)
    port="1-1.$3"
    disk="sd$(echo "$3" | tr 1234 bcde)"
    rm -rf "$sys/bus/usb/devices/$port" "$sys/block/$disk"
    [ "$4" = none ] && exit 0
    mkdir -p "$sys/bus/usb/devices/$port"
    if [ "$4" = boot ]; then
        echo 0a5c > "$sys/bus/usb/devices/$port/idVendor"
        echo 2711 > "$sys/bus/usb/devices/$port/idProduct"
        exit 0
    fi
    echo 0781 > "$sys/bus/usb/devices/$port/idVendor"
    echo 5567 > "$sys/bus/usb/devices/$port/idProduct"
    scsi="$port/$port:1.0/host0/target0:0:0/0:0:0:0"
    mkdir -p "$sys/bus/usb/devices/$scsi/block/$disk"
    echo 61457664 > "$sys/bus/usb/devices/$scsi/block/$disk/size"
    # As in sysfs: /sys/block/sdX links to the disk under its USB device, and the disk's "device"
    # links back up to the SCSI device.
    ln -s "../../../0:0:0:0" "$sys/bus/usb/devices/$scsi/block/$disk/device"
    mkdir -p "$sys/block"
    ln -s "../bus/usb/devices/$scsi/block/$disk" "$sys/block/$disk"
    ;;
esac
