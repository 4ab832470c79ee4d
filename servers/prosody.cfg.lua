-- prosody for servers/start: loopback, plain TCP with PLAIN authentication, data outside the repo
run_as_root = true
data_path = "/var/tmp/backend-prosody"
pidfile = "/var/tmp/backend-prosody/prosody.pid"
log = "/var/tmp/backend-prosody/prosody.log"
certificates = "/var/tmp/backend-prosody"
interfaces = { "127.0.0.1" }
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
modules_enabled = { "saslauth" }
VirtualHost "localhost"
