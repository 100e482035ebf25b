// Stand-in for the maker's SMB2 file client (ixrevik-scorpioplayer-smb-v2-file-client): SMB
// shares through libsmbclient, limited to the SMB2 dialects (common/sp_smb_client.inc).
#define SMBC(name) spsmbc_##name
#define SMB_ID "smb2"
#define SMB_KIND "SMB2"
#define SMB_MIN "SMB2_02"
#define SMB_MAX "SMB2_10"
#include "sp_smb_client.inc"
