@echo off
rem Makes the client certificate for mutual TLS, signed by the intermediate CA that createCA.bat
rem made: client.key, client.pem and client.p12 (key and chain, under the CLIENT_PASSWORD that
rem cfg\names-test.cmd sets) in ..\TLSCA\files.
setlocal
call cfg\names-test.cmd
set FILES=..\TLSCA\files
if not exist %FILES%\subCA.pem call createCA.bat
openssl req -new -newkey rsa:2048 -nodes -sha256 -subj "%TRUST_SUBJ%" -config cfg\openssl.cnf -keyout %FILES%\client.key -out %FILES%\client.csr
openssl x509 -req -sha256 -days 825 -in %FILES%\client.csr -CA %FILES%\subCA.pem -CAkey %FILES%\subCA.key -CAcreateserial -extfile cfg\openssl.cnf -extensions v3_client -out %FILES%\client.pem
openssl pkcs12 -export -inkey %FILES%\client.key -in %FILES%\client.pem -certfile %FILES%\subCA.pem -passout env:CLIENT_PASSWORD -out %FILES%\client.p12
endlocal
