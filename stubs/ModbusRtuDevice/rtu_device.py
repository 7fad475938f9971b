#!/usr/bin/env python3
"""Stand-in for the RS-485 Modbus RTU device on /dev/ttyAMA4.

A small RTU slave, unit 1, on a pseudo-terminal pair: the program's port is a link to the pair's
slave end. It answers holding-register reads (function 3) from a JSON file of register values that a
person edits, read again on every request (while the file is half written, the values read before); any other function gets exception 1. Frames for another
unit or with a wrong CRC get no answer, as on a real bus. A "fault" entry in the file makes it answer
wrongly, to try the master's checks: "crc" (a wrong CRC), "unit" (another unit's reply) or "short"
(a reply cut off).

    python3 rtu_device.py LINK REGISTERS.json     e.g. rtu_device.py out/ttyRTU registers.json
"""
import json, os, sys, tty

UNIT = 1
last_values = {}


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def frame(pdu):
    body = bytes([UNIT]) + pdu
    return body + crc16(body).to_bytes(2, "little")


def answer(request, registers_path):
    function = request[1]
    if function != 3:
        return frame(bytes([function | 0x80, 1]))
    start = int.from_bytes(request[2:4], "big")
    count = int.from_bytes(request[4:6], "big")
    global last_values
    try:
        with open(registers_path) as f:
            last_values = json.load(f)
    except ValueError:
        pass  # the file is being written: answer from the values read before
    values = dict(last_values)
    fault = values.pop("fault", None)
    registers = {int(k): int(v) for k, v in values.items()}
    data = b"".join((registers.get(start + i, 0) & 0xFFFF).to_bytes(2, "big") for i in range(count))
    reply = frame(bytes([3, len(data)]) + data)
    if fault == "crc":
        return reply[:-1] + bytes([reply[-1] ^ 0xFF])
    if fault == "unit":
        body = bytes([UNIT + 1]) + reply[1:-2]
        return body + crc16(body).to_bytes(2, "little")
    if fault == "short":
        return reply[:-3]
    return reply


def main(link, registers_path):
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    print(f"RTU device (unit {UNIT}) on {link} -> {os.ttyname(slave)}, registers from {registers_path}", flush=True)
    pending = b""
    while True:
        pending += os.read(master, 256)
        # Requests are 8 bytes: unit, function, address, count, CRC.
        while len(pending) >= 8:
            request, pending = pending[:8], pending[8:]
            if crc16(request[:6]) != int.from_bytes(request[6:8], "little"):
                pending = b""
                break
            if request[0] == UNIT:
                os.write(master, answer(request, registers_path))


if __name__ == "__main__":
    main(*sys.argv[1:3])
