#!/bin/sh
# Makes demo data for CheckCertificate with openssl: an RSA root CA (trusted/root.cer), an intermediate
# CA (certs/inter.cer), a good and a revoked certificate (good.cer, revoked.cer) issued by the
# intermediate with the distribution point http://127.0.0.1:PORT/crl/inter.crl, and that list (crl/inter.crl).
# Usage: sh make-demo.sh [folder] [port]
set -e
dir=${1:-demo}
port=${2:-8088}
mkdir -p "$dir/trusted" "$dir/certs" "$dir/crl" "$dir/crlcache" "$dir/ca"
cd "$dir/ca"
: > index.txt
echo 1000 > crlnumber
cat > ca.cnf <<EOF
[ca]
default_ca = demo
[demo]
database = index.txt
crlnumber = crlnumber
default_md = sha256
default_crl_days = 30
[ext_ca]
basicConstraints = critical,CA:true
keyUsage = critical,keyCertSign,cRLSign
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
[ext_end]
basicConstraints = CA:false
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
crlDistributionPoints = URI:http://127.0.0.1:$port/crl/inter.crl
EOF
openssl req -x509 -newkey rsa:2048 -nodes -keyout root.key -out root.pem -subj "/CN=Demo Root" -days 3650 2>/dev/null
openssl req -newkey rsa:2048 -nodes -keyout inter.key -out inter.csr -subj "/CN=Demo Intermediate" 2>/dev/null
openssl x509 -req -in inter.csr -CA root.pem -CAkey root.key -set_serial 0x1001 -days 1825 \
    -extfile ca.cnf -extensions ext_ca -out inter.pem 2>/dev/null
serial=0x2000
for n in good revoked; do
    serial=$((serial + 1))
    openssl req -newkey rsa:2048 -nodes -keyout $n.key -out $n.csr -subj "/CN=Demo $n" 2>/dev/null
    openssl x509 -req -in $n.csr -CA inter.pem -CAkey inter.key -set_serial $serial -days 365 \
        -extfile ca.cnf -extensions ext_end -out $n.pem 2>/dev/null
done
openssl ca -config ca.cnf -keyfile inter.key -cert inter.pem -revoke revoked.pem 2>/dev/null
openssl ca -config ca.cnf -keyfile inter.key -cert inter.pem -gencrl -out inter.crl.pem 2>/dev/null
openssl x509 -in root.pem -outform DER -out ../trusted/root.cer
openssl x509 -in inter.pem -outform DER -out ../certs/inter.cer
openssl x509 -in good.pem -outform DER -out ../good.cer
openssl x509 -in revoked.pem -outform DER -out ../revoked.cer
openssl crl -in inter.crl.pem -outform DER -out ../crl/inter.crl
echo "demo data in $dir"
