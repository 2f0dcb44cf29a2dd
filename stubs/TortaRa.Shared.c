/*
 * Stand-in for the native TortaRa.Shared.dll that TortaRa.Http's SharedDll loads. It is NOT the
 * vendor's encoding: ProcessData XORs each byte of the shared buffer with one constant, so that
 * one call encodes and a second call on the result decodes, as SharedDll uses it.
 * StandInWebServer.cs encodes the server configuration with the same transform.
 * Built by the TortaRa.Http build as TortaRa.Shared.dll (an ELF shared object).
 */
#define BUFFER_SIZE 65536
#define TRANSFORM_KEY 0x5A

/* The buffer that SharedDll copies its bytes into and reads the result back from. */
unsigned char nEvviRioAccountsShared[BUFFER_SIZE];

/* SharedDll reads the buffer's address from here. */
unsigned char *Test = nEvviRioAccountsShared;

void ProcessData(unsigned int count)
{
    unsigned int i;
    for (i = 0; i < count && i < BUFFER_SIZE; i++)
        nEvviRioAccountsShared[i] ^= TRANSFORM_KEY;
}
