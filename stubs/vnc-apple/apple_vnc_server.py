#!/usr/bin/env python3
# Stand-in for Apple's screen-sharing server, for the tests only: it speaks RFB 003.889 with
# Apple's sign-in (security type 30). It hands the client a Diffie-Hellman prime, generator and
# its public key, derives the AES-128 key as MD5 of the shared secret, decrypts the client's
# 128-byte block and checks the user (bytes 0-63) and password (64-127), each ended by a NUL.
# Signed in, it sends a small ServerInit and reads whatever the client sends until it leaves.
# Usage: apple_vnc_server.py PORT USER PASSWORD
import hashlib, os, socket, struct, sys, threading
from cryptography.hazmat.primitives.ciphers import Cipher, algorithms, modes

# The 1024-bit MODP group of RFC 2409 (Oakley group 2), generator 2.
PRIME = int(
    "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD"
    "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED"
    "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF", 16)
GENERATOR, LENGTH = 2, 128


def read(conn, count):
    data = b""
    while len(data) < count:
        part = conn.recv(count - len(data))
        if not part:
            raise EOFError
        data += part
    return data


def field(block):
    return block.split(b"\0", 1)[0].decode("utf-8", "replace")


def serve(conn, user, password):
    with conn:
        conn.sendall(b"RFB 003.889\n")
        read(conn, 12)
        conn.sendall(bytes([1, 30]))
        if read(conn, 1)[0] != 30:
            return
        secret = int.from_bytes(os.urandom(64), "big")
        public = pow(GENERATOR, secret, PRIME)
        conn.sendall(struct.pack(">HH", GENERATOR, LENGTH) + PRIME.to_bytes(LENGTH, "big")
                     + public.to_bytes(LENGTH, "big"))
        answer = read(conn, 128 + LENGTH)
        theirs = int.from_bytes(answer[128:], "big")
        key = hashlib.md5(pow(theirs, secret, PRIME).to_bytes(LENGTH, "big")).digest()
        decryptor = Cipher(algorithms.AES(key), modes.ECB()).decryptor()
        block = decryptor.update(answer[:128]) + decryptor.finalize()
        if (field(block[:64]), field(block[64:])) != (user, password):
            reason = b"Authentication failed"
            conn.sendall(struct.pack(">II", 1, len(reason)) + reason)
            return
        conn.sendall(struct.pack(">I", 0))
        read(conn, 1)  # ClientInit
        name = b"apple stand-in"
        pixel_format = bytes([32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0])
        conn.sendall(struct.pack(">HH", 64, 48) + pixel_format + struct.pack(">I", len(name)) + name)
        while conn.recv(4096):
            pass


def quietly(conn, user, password):
    # A client that leaves halfway (or a port probe) ends only its own connection.
    try:
        serve(conn, user, password)
    except (EOFError, OSError):
        pass


def main():
    port, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    listener = socket.create_server(("127.0.0.1", port))
    while True:
        conn, _ = listener.accept()
        threading.Thread(target=quietly, args=(conn, user, password), daemon=True).start()


if __name__ == "__main__":
    main()
