set ROOTCA_SUBJ=/C=US/ST=CA/O=Test Org/CN=Test CN
set SUBCA_SUBJ=/C=US/ST=CA/O=Test Org/CN=Test CN
set TRUST_SUBJ=/O=Test Org/CN=Test CN
