"""Routes of part system on the central stand-in: licence, remote backup, relay, phone and operator.

The licence endpoints always refuse: this stand-in issues no trial, key or signed state, so the
program's own offline grace and read-only states decide what the user may do.
"""



def refuse_licence(req):
    """Every licence call (/lic/activate, /lic/heartbeat, /lic/sub-join, /lic/pair, /lic/pw-reset...)."""
    return 403, {"ok": False, "detail": "license_refused"}


ROUTES = {}
PREFIX_ROUTES = [("POST", "/lic/", refuse_licence)]
