#!/usr/bin/env python3
"""Card stand-in: a smart card put into a vsmartcard vpcd reader (Debian's vicc is broken on
bookworm). It answers the ATR it is given and 6D00 (instruction not supported) to every APDU.
Running means the card is inserted; ending the process removes it.

Usage: vpcd_card.py ATR_HEX [PORT] [HOST]   (35963 is "Virtual PCD 00 00", 35964 "... 00 01")
"""
import socket
import struct
import sys


def read(connection, length):
    data = b""
    while len(data) < length:
        chunk = connection.recv(length - len(data))
        if not chunk:
            return None
        data += chunk
    return data


def main():
    atr = bytes.fromhex(sys.argv[1])
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 35963
    host = sys.argv[3] if len(sys.argv) > 3 else "localhost"
    connection = socket.create_connection((host, port))
    while True:
        header = read(connection, 2)
        if header is None:
            return
        payload = read(connection, struct.unpack(">H", header)[0])
        if payload is None:
            return
        if payload == b"\x04":
            answer = atr
        elif len(payload) == 1:
            continue  # power off, power on, reset: no answer
        else:
            answer = b"\x6d\x00"
        connection.sendall(struct.pack(">H", len(answer)) + answer)


if __name__ == "__main__":
    main()
