/* Stand-in for the two kernel32 INI functions that IniIslemleri declares, for Mono on Linux
 * (built by src/Updater.csproj into libkernel32.so beside Updater.exe). Strings arrive as UTF-8;
 * '\' and '/' both separate folders; section and key names match without regard to case. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

#define SATIR 4096

static void yolCevir(const char *yol, char *hedef)
{
    snprintf(hedef, SATIR, "%s", yol);
    for (char *p = hedef; *p; p++)
        if (*p == '\\')
            *p = '/';
}

/* Cuts the spaces at both ends in place. */
static char *kirp(char *s, char *son)
{
    while (s < son && isspace((unsigned char)*s))
        s++;
    while (son > s && isspace((unsigned char)son[-1]))
        son--;
    *son = 0;
    return s;
}

/* Reads a line: a section name into bolum (returns 1), a key and value into anahtar and deger
 * (returns 2), else returns 0. */
static int satirOku(const char *satir, char *bolum, char *anahtar, char *deger)
{
    char tampon[SATIR];
    snprintf(tampon, SATIR, "%s", satir);
    char *s = kirp(tampon, tampon + strcspn(tampon, "\r\n"));
    char *kapa = strchr(s, ']');
    if (*s == '[' && kapa)
    {
        strcpy(bolum, kirp(s + 1, kapa));
        return 1;
    }
    char *esit = strchr(s, '=');
    if (!esit)
        return 0;
    strcpy(deger, kirp(esit + 1, esit + 1 + strlen(esit + 1)));
    strcpy(anahtar, kirp(s, esit));
    return 2;
}

int GetPrivateProfileString(const char *bolumAdi, const char *anahtarAdi, const char *varsayilan,
                            char *sonuc, int boyut, const char *dosyaYolu)
{
    char yol[SATIR], satir[SATIR], bolum[SATIR] = "", anahtar[SATIR], deger[SATIR];
    const char *bulunan = varsayilan ? varsayilan : "";
    yolCevir(dosyaYolu, yol);
    FILE *f = fopen(yol, "r");
    while (f && fgets(satir, SATIR, f))
    {
        if (satirOku(satir, bolum, anahtar, deger) == 2 && !strcasecmp(bolum, bolumAdi) &&
            !strcasecmp(anahtar, anahtarAdi))
        {
            bulunan = deger;
            break;
        }
    }
    int uzunluk = 0;
    if (boyut > 0)
    {
        snprintf(sonuc, boyut, "%s", bulunan);
        uzunluk = (int)strlen(sonuc);
    }
    if (f)
        fclose(f);
    return uzunluk;
}

long WritePrivateProfileString(const char *bolumAdi, const char *anahtarAdi, const char *yeniDeger,
                               const char *dosyaYolu)
{
    char yol[SATIR], satir[SATIR], bolum[SATIR] = "", anahtar[SATIR], deger[SATIR];
    char yeniSatir[SATIR];
    snprintf(yeniSatir, SATIR, "%s=%s\n", anahtarAdi, yeniDeger);
    yolCevir(dosyaYolu, yol);

    /* The old lines, and where the new key line goes: in place of the key, or after the last
     * line that is not blank in its section. */
    char **satirlar = NULL;
    int adet = 0, yer = -1, degisir = 0, bolumVar = 0;
    FILE *f = fopen(yol, "r");
    while (f && fgets(satir, SATIR, f))
    {
        satirlar = realloc(satirlar, (adet + 1) * sizeof(char *));
        satirlar[adet] = strdup(satir);
        int tur = satirOku(satir, bolum, anahtar, deger);
        int icinde = !strcasecmp(bolum, bolumAdi);
        if (icinde && !degisir && (tur == 1 || satir[strspn(satir, " \t\r\n")]))
        {
            bolumVar = 1;
            yer = adet;
            degisir = tur == 2 && !strcasecmp(anahtar, anahtarAdi);
        }
        adet++;
    }
    if (f)
        fclose(f);

    f = fopen(yol, "w");
    if (f)
    {
        for (int i = 0; i < adet; i++)
        {
            if (i == yer && degisir)
                fputs(yeniSatir, f);
            else
            {
                fputs(satirlar[i], f);
                if (i == yer)
                    fprintf(f, "%s%s", strchr(satirlar[i], '\n') ? "" : "\n", yeniSatir);
            }
        }
        if (!bolumVar)
            fprintf(f, "%s[%s]\n%s", adet && !strchr(satirlar[adet - 1], '\n') ? "\n" : "", bolumAdi, yeniSatir);
    }
    for (int i = 0; i < adet; i++)
        free(satirlar[i]);
    free(satirlar);
    return f && fclose(f) == 0;
}
