@echo off
rem Signs the device's CSR (..\TLSCA\files\serverCSR.pem, written by the utility) with the
rem intermediate CA and writes the server certificate to ..\TLSCA\files\server.pem. The CSR's
rem subject alternative names are kept.
setlocal
set FILES=..\TLSCA\files
openssl x509 -req -sha256 -days 825 -in %FILES%\serverCSR.pem -CA %FILES%\subCA.pem -CAkey %FILES%\subCA.key -CAcreateserial -copy_extensions copy -extfile cfg\openssl.cnf -extensions v3_server -out %FILES%\server.pem
endlocal
