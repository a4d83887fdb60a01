/*
 * Stands in for Windows' netapi32.dll (the host's network management API), with the four calls
 * the suite makes through P/Invoke: NetWkstaUserEnum (users logged on at a workstation),
 * NetSessionEnum level 502 (SMB sessions on a file server), DsEnumerateDomainTrusts (the domains)
 * and NetApiBufferFree. Built as libnetapi32.so into base/bin; Mono's <dllmap> in
 * 8e6netscan.exe.config and LibDcAgent.dll.config maps "netapi32.dll" to it.
 *
 * The answers come from a data file, read anew on every call: the file named by the environment
 * variable NETAPI32_DATA, else netapi32.dat next to this library. Lines are tab-separated,
 * '#' starts a comment:
 *   host     <name> [<name> ...]                    a machine that answers to these names
 *                                                   (address, NetBIOS name); others are unreachable
 *   user     <host> <domain> <user> [<logon server>]  a user logged on at that host
 *   session  <server> <client> <user> <seconds> [<idle seconds>]
 *                                                   an SMB session on that server from that client
 *   domain   <NetBIOS name> <DNS name> [<flags>] [<parent index>]
 *                                                   a domain of the forest or a trusted domain
 *                                                   (flags default 0x1d: primary, in forest, tree
 *                                                   root, native mode)
 * Strings passed and returned are UTF-16 (Windows' WCHAR), the file is UTF-8.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef uint32_t DWORD;

#define NERR_Success 0
#define ERROR_BAD_NETPATH 53
#define ERROR_INVALID_LEVEL 124
#define ERROR_MORE_DATA 234
#define ERROR_NO_SUCH_DOMAIN 1355
#define MAX_PREFERRED_LENGTH ((DWORD)-1)
#define MAX_FIELDS 8

typedef struct { int n; char *f[MAX_FIELDS]; } rec_t;
typedef struct { char *text; rec_t *r; int n; } data_t;

typedef struct { wchar16 *wkui0_username; } WKSTA_USER_INFO_0;
typedef struct { wchar16 *wkui1_username, *wkui1_logon_domain, *wkui1_oth_domains, *wkui1_logon_server; } WKSTA_USER_INFO_1;
typedef struct
{
	wchar16 *sesi502_cname, *sesi502_username;
	DWORD sesi502_num_opens, sesi502_time, sesi502_idle_time, sesi502_user_flags;
	wchar16 *sesi502_cltype_name, *sesi502_transport;
} SESSION_INFO_502;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct
{
	wchar16 *NetbiosDomainName, *DnsDomainName;
	DWORD Flags, ParentIndex, TrustType, TrustAttributes;
	void *DomainSid;
	GUID DomainGuid;
} DS_DOMAIN_TRUSTSW;

/* ---- the data file ---- */

static void data_path(char *buf, size_t size)
{
	const char *env = getenv("NETAPI32_DATA");
	Dl_info info;
	if (env && *env)
		snprintf(buf, size, "%s", env);
	else if (dladdr((void *)data_path, &info) && info.dli_fname && strrchr(info.dli_fname, '/'))
		snprintf(buf, size, "%.*s/netapi32.dat", (int)(strrchr(info.dli_fname, '/') - info.dli_fname), info.dli_fname);
	else
		snprintf(buf, size, "netapi32.dat");
}

static void data_load(data_t *d)
{
	char path[4096];
	FILE *fp;
	long len;
	char *line, *next;

	memset(d, 0, sizeof(*d));
	data_path(path, sizeof(path));
	fp = fopen(path, "rb");
	if (!fp)
		return;
	fseek(fp, 0, SEEK_END);
	len = ftell(fp);
	fseek(fp, 0, SEEK_SET);
	d->text = calloc(1, len + 1);
	len = fread(d->text, 1, len, fp);
	d->text[len] = 0;
	fclose(fp);

	for (line = d->text; line && *line; line = next)
	{
		rec_t rec;
		char *p;
		next = strchr(line, '\n');
		if (next)
			*next++ = 0;
		if ((p = strchr(line, '#')))
			*p = 0;
		rec.n = 0;
		for (p = strtok(line, "\t\r"); p && rec.n < MAX_FIELDS; p = strtok(NULL, "\t\r"))
			rec.f[rec.n++] = p;
		if (rec.n == 0)
			continue;
		d->r = realloc(d->r, (d->n + 1) * sizeof(rec_t));
		d->r[d->n++] = rec;
	}
}

static void data_free(data_t *d)
{
	free(d->r);
	free(d->text);
}

/* The "host" line that names this machine, or -1. */
static int host_of(data_t *d, const char *name)
{
	int i, j;
	for (i = 0; i < d->n; i++)
		if (strcmp(d->r[i].f[0], "host") == 0)
			for (j = 1; j < d->r[i].n; j++)
				if (strcasecmp(d->r[i].f[j], name) == 0)
					return i;
	return -1;
}

/* ---- strings ---- */

/* UTF-16 to UTF-8 (malloc'd); NULL gives NULL. */
static char *from16(const wchar16 *s)
{
	size_t n = 0, i;
	char *out, *o;
	if (!s)
		return NULL;
	while (s[n])
		n++;
	o = out = malloc(n * 3 + 1);
	for (i = 0; i < n; i++)
	{
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80)
			*o++ = c;
		else if (c < 0x800)
			*o++ = 0xC0 | c >> 6, *o++ = 0x80 | (c & 0x3F);
		else if (c < 0x10000)
			*o++ = 0xE0 | c >> 12, *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
		else
			*o++ = 0xF0 | c >> 18, *o++ = 0x80 | (c >> 12 & 0x3F), *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
	}
	*o = 0;
	return out;
}

/* Decodes UTF-8 into dst (when not NULL); returns the UTF-16 units written, NUL included. */
static size_t to16(wchar16 *dst, const char *s)
{
	const unsigned char *p = (const unsigned char *)(s ? s : "");
	size_t n = 0;
	while (*p)
	{
		uint32_t c = *p++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more)
			c &= 0x3F >> more;
		while (more-- > 0 && (*p & 0xC0) == 0x80)
			c = c << 6 | (*p++ & 0x3F);
		if (c >= 0x10000)
		{
			if (dst)
				dst[n] = 0xD800 + ((c - 0x10000) >> 10), dst[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF);
			n += 2;
		}
		else
		{
			if (dst)
				dst[n] = c;
			n++;
		}
	}
	if (dst)
		dst[n] = 0;
	return n + 1;
}

/* A server name as the caller gives it ("\\name", "name" or NULL for this machine), bare. */
static char *server_name(const wchar16 *s)
{
	char *name = from16(s), *bare;
	if (!name || !*name)
	{
		free(name);
		name = calloc(1, 256);
		gethostname(name, 255);
		return name;
	}
	for (bare = name; *bare == '\\'; bare++)
		;
	memmove(name, bare, strlen(bare) + 1);
	return name;
}

/*
 * Lays out entries [start, start+count) in one buffer: the structs, then their strings. Each
 * entry has nstr strings (field indexes in strf, -1 for an empty one) written to the struct's
 * string pointers at the offsets in stroff. Returns the number of entries that fit in prefmaxlen
 * (at least one).
 */
static int fit(rec_t **recs, int start, int total, size_t structsize, int nstr, const int *strf, DWORD prefmaxlen)
{
	size_t used = 0;
	int count = 0, k;
	for (; start + count < total; count++)
	{
		size_t need = structsize;
		for (k = 0; k < nstr; k++)
			need += 2 * to16(NULL, strf[k] >= 0 && strf[k] < recs[start + count]->n ? recs[start + count]->f[strf[k]] : "");
		if (count > 0 && prefmaxlen != MAX_PREFERRED_LENGTH && used + need > prefmaxlen)
			break;
		used += need;
	}
	return count;
}

static void *layout(rec_t **recs, int start, int count, size_t structsize, int nstr, const int *strf, const size_t *stroff)
{
	size_t size = structsize * count;
	int i, k;
	char *buf;
	wchar16 *str;
	for (i = 0; i < count; i++)
		for (k = 0; k < nstr; k++)
			size += 2 * to16(NULL, strf[k] >= 0 && strf[k] < recs[start + i]->n ? recs[start + i]->f[strf[k]] : "");
	buf = calloc(1, size ? size : 1);
	str = (wchar16 *)(buf + structsize * count);
	for (i = 0; i < count; i++)
		for (k = 0; k < nstr; k++)
		{
			const char *s = strf[k] >= 0 && strf[k] < recs[start + i]->n ? recs[start + i]->f[strf[k]] : "";
			*(wchar16 **)(buf + structsize * i + stroff[k]) = str;
			str += to16(str, s);
		}
	return buf;
}

/* Pages through the matches the way the Net* calls do: resume_handle keeps the position. */
static int page(rec_t **recs, int total, size_t structsize, int nstr, const int *strf, const size_t *stroff,
	DWORD prefmaxlen, void **bufptr, DWORD *entriesread, DWORD *totalentries, DWORD *resume_handle)
{
	int start = resume_handle ? (int)*resume_handle : 0, count;
	if (start > total)
		start = total;
	count = fit(recs, start, total, structsize, nstr, strf, prefmaxlen);
	*bufptr = count ? layout(recs, start, count, structsize, nstr, strf, stroff) : NULL;
	*entriesread = count;
	*totalentries = total - start;
	if (start + count < total)
	{
		if (resume_handle)
			*resume_handle = start + count;
		return ERROR_MORE_DATA;
	}
	if (resume_handle)
		*resume_handle = 0;
	return NERR_Success;
}

/* ---- the API ---- */

int NetWkstaUserEnum(const wchar16 *servername, DWORD level, void **bufptr, DWORD prefmaxlen,
	DWORD *entriesread, DWORD *totalentries, DWORD *resume_handle)
{
	static const int strf1[] = { 3, 2, -1, 4 };
	static const size_t stroff1[] = { offsetof(WKSTA_USER_INFO_1, wkui1_username), offsetof(WKSTA_USER_INFO_1, wkui1_logon_domain),
		offsetof(WKSTA_USER_INFO_1, wkui1_oth_domains), offsetof(WKSTA_USER_INFO_1, wkui1_logon_server) };
	static const size_t stroff0[] = { offsetof(WKSTA_USER_INFO_0, wkui0_username) };
	data_t d;
	char *name = server_name(servername);
	rec_t **recs;
	int host, i, n = 0, ret;

	*bufptr = NULL;
	*entriesread = *totalentries = 0;
	if (level != 0 && level != 1)
	{
		free(name);
		return ERROR_INVALID_LEVEL;
	}
	data_load(&d);
	host = host_of(&d, name);
	free(name);
	if (host < 0)
	{
		data_free(&d);
		return ERROR_BAD_NETPATH;
	}
	recs = malloc((d.n + 1) * sizeof(rec_t *));
	for (i = 0; i < d.n; i++)
		if (strcmp(d.r[i].f[0], "user") == 0 && d.r[i].n >= 4 && host_of(&d, d.r[i].f[1]) == host)
			recs[n++] = &d.r[i];
	if (level == 1)
		ret = page(recs, n, sizeof(WKSTA_USER_INFO_1), 4, strf1, stroff1, prefmaxlen, bufptr, entriesread, totalentries, resume_handle);
	else
		ret = page(recs, n, sizeof(WKSTA_USER_INFO_0), 1, strf1, stroff0, prefmaxlen, bufptr, entriesread, totalentries, resume_handle);
	free(recs);
	data_free(&d);
	return ret;
}

int NetSessionEnum(const wchar16 *servername, const wchar16 *UncClientName, const wchar16 *username, DWORD level,
	void **bufptr, DWORD prefmaxlen, DWORD *entriesread, DWORD *totalentries, DWORD *resume_handle)
{
	static const int strf[] = { 2, 3, -1, -1 };
	static const size_t stroff[] = { offsetof(SESSION_INFO_502, sesi502_cname), offsetof(SESSION_INFO_502, sesi502_username),
		offsetof(SESSION_INFO_502, sesi502_cltype_name), offsetof(SESSION_INFO_502, sesi502_transport) };
	data_t d;
	char *name = server_name(servername), *client = UncClientName ? server_name(UncClientName) : NULL, *user = from16(username);
	rec_t **recs;
	int host, i, n = 0, ret, start = resume_handle ? (int)*resume_handle : 0;

	*bufptr = NULL;
	*entriesread = *totalentries = 0;
	data_load(&d);
	host = host_of(&d, name);
	if (level != 502)
		ret = ERROR_INVALID_LEVEL;
	else if (host < 0)
		ret = ERROR_BAD_NETPATH;
	else
	{
		recs = malloc((d.n + 1) * sizeof(rec_t *));
		for (i = 0; i < d.n; i++)
			if (strcmp(d.r[i].f[0], "session") == 0 && d.r[i].n >= 5 && host_of(&d, d.r[i].f[1]) == host
				&& (!client || strcasecmp(client, d.r[i].f[2]) == 0) && (!user || !*user || strcasecmp(user, d.r[i].f[3]) == 0))
				recs[n++] = &d.r[i];
		ret = page(recs, n, sizeof(SESSION_INFO_502), 4, strf, stroff, prefmaxlen, bufptr, entriesread, totalentries, resume_handle);
		for (i = 0; i < (int)*entriesread; i++)
		{
			SESSION_INFO_502 *s = (SESSION_INFO_502 *)*bufptr + i;
			rec_t *r = recs[start + i];
			s->sesi502_num_opens = 1;
			s->sesi502_time = strtoul(r->f[4], NULL, 0);
			s->sesi502_idle_time = r->n > 5 ? strtoul(r->f[5], NULL, 0) : 0;
		}
		free(recs);
	}
	free(name);
	free(client);
	free(user);
	data_free(&d);
	return ret;
}

int DsEnumerateDomainTrustsW(const wchar16 *ServerName, DWORD Flags, void **Domains, DWORD *DomainCount)
{
	static const int strf[] = { 1, 2 };
	static const size_t stroff[] = { offsetof(DS_DOMAIN_TRUSTSW, NetbiosDomainName), offsetof(DS_DOMAIN_TRUSTSW, DnsDomainName) };
	data_t d;
	rec_t **recs;
	DWORD *flags;
	int i, n = 0, all = 0;

	*Domains = NULL;
	*DomainCount = 0;
	data_load(&d);
	recs = malloc((d.n + 1) * sizeof(rec_t *));
	flags = malloc((d.n + 1) * sizeof(DWORD));
	for (i = 0; i < d.n; i++)
		if (strcmp(d.r[i].f[0], "domain") == 0 && d.r[i].n >= 3)
		{
			DWORD f = d.r[i].n > 3 ? strtoul(d.r[i].f[3], NULL, 0) : 0x1d;
			all++;
			if (f & Flags)
			{
				flags[n] = f;
				recs[n++] = &d.r[i];
			}
		}
	if (all > 0)
	{
		*Domains = layout(recs, 0, n, sizeof(DS_DOMAIN_TRUSTSW), 2, strf, stroff);
		*DomainCount = n;
		for (i = 0; i < n; i++)
		{
			DS_DOMAIN_TRUSTSW *t = (DS_DOMAIN_TRUSTSW *)*Domains + i;
			t->Flags = flags[i];
			t->ParentIndex = recs[i]->n > 4 ? strtoul(recs[i]->f[4], NULL, 0) : 0;
			t->TrustType = 2;	/* TRUST_TYPE_UPLEVEL */
		}
	}
	free(recs);
	free(flags);
	data_free(&d);
	return all > 0 ? NERR_Success : ERROR_NO_SUCH_DOMAIN;
}

int NetApiBufferFree(void *Buffer)
{
	free(Buffer);
	return NERR_Success;
}
