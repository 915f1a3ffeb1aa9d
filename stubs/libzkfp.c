// Stand-in for the fingerprint reader's vendor SDK (libzkfp) and for the reader itself, which can't
// be had here. It exports the functions that src/ZkFingerprintNative.cs declares.
//
// The reader is connected while the environment variable ZKFP_LECTOR names an existing folder. A
// finger on the reader is a file in that folder: a capture takes the first file by name, removes it
// and reads its bytes as an 8-bit grey image of ANCHO x ALTO, cut or padded with zeros.
// A template is the mean grey of each CELDA x CELDA cell of the image, and two templates are
// compared by the correlation of those means.
//
// Build: gcc -shared -fPIC -o libzkfp.so libzkfp.c -lm
#include <dirent.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ANCHO 300
#define ALTO 400
#define CELDA 20
#define COLUMNAS (ANCHO / CELDA)
#define TAM_PLANTILLA (COLUMNAS * (ALTO / CELDA))

// Error codes. 0 is success, as in ZkFingerprintNative.OK.
#define SIN_LECTOR -1
#define SIN_DEDO -8
#define PARAMETRO -5
#define MEMORIA -3

static int Conectado(void)
{
    const char *carpeta = getenv("ZKFP_LECTOR");
    struct stat st;
    return carpeta && stat(carpeta, &st) == 0 && S_ISDIR(st.st_mode);
}

int ZKFPM_Init(void) { return 0; }
int ZKFPM_Terminate(void) { return 0; }
int ZKFPM_GetDeviceCount(void) { return Conectado() ? 1 : 0; }

void *ZKFPM_OpenDevice(int index)
{
    return index == 0 && Conectado() ? malloc(1) : NULL;
}

int ZKFPM_CloseDevice(void *hDevice)
{
    free(hDevice);
    return 0;
}

int ZKFPM_GetParameters(void *hDevice, int nParamCode, unsigned char *paramValue, int *cbParamValue)
{
    int v = nParamCode == 1 ? ANCHO : nParamCode == 2 ? ALTO : -1;
    if (v < 0 || *cbParamValue < 4) return PARAMETRO;
    for (int i = 0; i < 4; i++) paramValue[i] = (unsigned char)(v >> (8 * i));
    *cbParamValue = 4;
    return 0;
}

int ZKFPM_AcquireFingerprint(void *hDevice, unsigned char *fpImage, int cbFPImage, unsigned char *fpTemplate, int *cbTemplate)
{
    if (!Conectado()) return SIN_LECTOR;
    if (cbFPImage < ANCHO * ALTO || *cbTemplate < TAM_PLANTILLA) return MEMORIA;

    // The first regular file by name is the finger.
    const char *carpeta = getenv("ZKFP_LECTOR");
    char ruta[4096], primera[4096] = "";
    DIR *d = opendir(carpeta);
    if (!d) return SIN_LECTOR;
    struct dirent *e;
    while ((e = readdir(d)) != NULL)
    {
        struct stat st;
        snprintf(ruta, sizeof ruta, "%s/%s", carpeta, e->d_name);
        if (stat(ruta, &st) == 0 && S_ISREG(st.st_mode) && (!primera[0] || strcmp(ruta, primera) < 0))
            strcpy(primera, ruta);
    }
    closedir(d);
    if (!primera[0]) return SIN_DEDO;

    FILE *f = fopen(primera, "rb");
    if (!f) return SIN_DEDO;
    size_t n = fread(fpImage, 1, ANCHO * ALTO, f);
    fclose(f);
    remove(primera);
    memset(fpImage + n, 0, ANCHO * ALTO - n);

    for (int c = 0; c < TAM_PLANTILLA; c++)
    {
        int x0 = (c % COLUMNAS) * CELDA, y0 = (c / COLUMNAS) * CELDA, suma = 0;
        for (int y = y0; y < y0 + CELDA; y++)
            for (int x = x0; x < x0 + CELDA; x++)
                suma += fpImage[y * ANCHO + x];
        fpTemplate[c] = (unsigned char)(suma / (CELDA * CELDA));
    }
    *cbTemplate = TAM_PLANTILLA;
    return 0;
}

void *ZKFPM_DBInit(void) { return malloc(1); }

int ZKFPM_DBFree(void *hDBCache)
{
    free(hDBCache);
    return 0;
}

// A correlation of 0.5 or less scores 0; 1 (the same image) scores 100. A template of another
// length scores -1.
int ZKFPM_DBMatch(void *hDBCache, unsigned char *template1, int cbTemplate1, unsigned char *template2, int cbTemplate2)
{
    if (cbTemplate1 != TAM_PLANTILLA || cbTemplate2 != TAM_PLANTILLA) return -1;
    double ma = 0, mb = 0, sab = 0, saa = 0, sbb = 0;
    for (int i = 0; i < TAM_PLANTILLA; i++) { ma += template1[i]; mb += template2[i]; }
    ma /= TAM_PLANTILLA; mb /= TAM_PLANTILLA;
    for (int i = 0; i < TAM_PLANTILLA; i++)
    {
        double a = template1[i] - ma, b = template2[i] - mb;
        sab += a * b; saa += a * a; sbb += b * b;
    }
    // A flat template correlates with nothing but an equal one.
    double r = saa == 0 || sbb == 0 ? (memcmp(template1, template2, TAM_PLANTILLA) == 0) : sab / sqrt(saa * sbb);
    return r <= 0.5 ? 0 : (int)lround((r - 0.5) * 200);
}

// The merged template is the mean of the three, cell by cell.
int ZKFPM_DBMerge(void *hDBCache, unsigned char *temp1, unsigned char *temp2, unsigned char *temp3, unsigned char *regTemp, int *cbRegTemp)
{
    if (*cbRegTemp < TAM_PLANTILLA) return MEMORIA;
    for (int i = 0; i < TAM_PLANTILLA; i++)
        regTemp[i] = (unsigned char)((temp1[i] + temp2[i] + temp3[i] + 1) / 3);
    *cbRegTemp = TAM_PLANTILLA;
    return 0;
}
