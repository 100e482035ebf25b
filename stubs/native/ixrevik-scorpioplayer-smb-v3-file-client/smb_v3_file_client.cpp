// Stand-in for the maker's SMB3 file client (ixrevik-scorpioplayer-smb-v3-file-client): SMB
// shares through libsmbclient, limited to the SMB3 dialects (common/sp_smb_client.inc).
#define SMBC(name) spsmb3c_##name
#define SMB_ID "smb3"
#define SMB_KIND "SMB3"
#define SMB_MIN "SMB3_00"
#define SMB_MAX "SMB3_11"
#include "sp_smb_client.inc"

SP_EXPORT const char* spsmb3c_version() { return "1.0.0"; }
