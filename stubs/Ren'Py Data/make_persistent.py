"""Makes the stand-in save data: Ren'Py Data/tokens/security_keys.txt with throwaway keys,
Ren'Py Data/TheSession/persistent, and the few persistent files the tests read from tests/data.

Run from anywhere: python3 make_persistent.py. Each run makes new keys, so all files change
together. Classes of the same modules and names as the game's stand in for its own.
"""
import base64
import os
import pickle
import sys
import types
import zlib

from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec
from cryptography.hazmat.primitives.asymmetric.utils import decode_dss_signature

HERE = os.path.dirname(os.path.abspath(__file__))
TESTS = os.path.join(HERE, "..", "..", "tests", "data")


def module(name, *classes):
    m = types.ModuleType(name)
    for c in classes:
        c.__module__ = name
        setattr(m, c.__name__, c)
    sys.modules[name] = m


class Persistent(object):
    pass


class RevertableSet(set):
    # Pickled like a plain object: NEWOBJ, then BUILD with ({item: True, ...},).
    __reduce__ = object.__reduce__
    __reduce_ex__ = object.__reduce_ex__

    def __getstate__(self):
        return ({item: True for item in self},)


class RevertableList(list):
    pass


module("renpy")
module("renpy.persistent", Persistent)
module("renpy.revertable", RevertableSet, RevertableList)


def persistent(cg, cg_time, scenes, scene_time):
    p = Persistent()
    p.gallery_unlocked = RevertableSet("cg%02d" % i for i in range(cg))
    p.extras_unlocked = RevertableList("scene%d" % i for i in range(scenes))
    p._changed = {"gallery_unlocked": cg_time, "extras_unlocked": scene_time}
    return pickle.dumps(p, 2)


def b64(data):
    return base64.b64encode(data).decode("ascii")


def public(key):
    return b64(key.public_key().public_bytes(serialization.Encoding.DER, serialization.PublicFormat.SubjectPublicKeyInfo))


def signed(data, key, signed_over=None):
    r, s = decode_dss_signature(key.sign(signed_over or data, ec.ECDSA(hashes.SHA1())))
    line = "signature %s %s\n" % (public(key), b64(r.to_bytes(32, "big") + s.to_bytes(32, "big")))
    return zlib.compress(data) + line.encode("utf-8")


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)


signing, verifying, stranger = (ec.generate_private_key(ec.SECP256R1()) for _ in range(3))
private = b64(signing.private_bytes(serialization.Encoding.DER, serialization.PrivateFormat.PKCS8, serialization.NoEncryption()))
write(os.path.join(HERE, "tokens", "security_keys.txt"),
      ("# Stand-in Ren'Py token keys, throwaway ones made by make_persistent.py.\n"
       "signing-key %s %s\nverifying-key %s\n" % (private, public(signing), public(verifying))).encode("utf-8"))
stub = persistent(5, 1700000000, 3, 1700000000.5)
write(os.path.join(HERE, "TheSession", "persistent"), signed(stub, signing))
# Newer for the CG, older for the scenes, and signed by the verifying key.
write(os.path.join(TESTS, "game-persistent"), signed(persistent(9, 1700000100, 7, 1600000000), verifying))
write(os.path.join(TESTS, "untrusted"), signed(stub, stranger))
write(os.path.join(TESTS, "tampered"), signed(stub, signing, signed_over=stub + b"x"))
write(os.path.join(TESTS, "opcode"), signed(b"\x80\x02\x8c\x01x.", signing))
write(os.path.join(TESTS, "truncated"), signed(stub[:-20], signing))
