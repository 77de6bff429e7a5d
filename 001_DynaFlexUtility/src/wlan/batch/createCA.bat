@echo off
rem Makes the certificate authority that signs the device's server certificate: a root CA, an
rem intermediate CA signed by it, and the trust certificate. The subjects come from
rem cfg\names-test.cmd, which the utility writes. Output goes to ..\TLSCA\files.
setlocal
call cfg\names-test.cmd
set FILES=..\TLSCA\files
if not exist %FILES% mkdir %FILES%
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "%ROOTCA_SUBJ%" -config cfg\openssl.cnf -extensions v3_ca -keyout %FILES%\rootCA.key -out %FILES%\rootCA.pem
openssl req -new -newkey rsa:2048 -nodes -sha256 -subj "%SUBCA_SUBJ%" -config cfg\openssl.cnf -keyout %FILES%\subCA.key -out %FILES%\subCA.csr
openssl x509 -req -sha256 -days 1825 -in %FILES%\subCA.csr -CA %FILES%\rootCA.pem -CAkey %FILES%\rootCA.key -CAcreateserial -extfile cfg\openssl.cnf -extensions v3_intermediate_ca -out %FILES%\subCA.pem
openssl req -new -newkey rsa:2048 -nodes -sha256 -subj "%TRUST_SUBJ%" -config cfg\openssl.cnf -keyout %FILES%\trust.key -out %FILES%\trust.csr
openssl x509 -req -sha256 -days 1825 -in %FILES%\trust.csr -CA %FILES%\subCA.pem -CAkey %FILES%\subCA.key -CAcreateserial -extfile cfg\openssl.cnf -extensions v3_client -out %FILES%\trust.pem
copy /b %FILES%\subCA.pem + %FILES%\rootCA.pem %FILES%\caChain.pem >nul
endlocal
