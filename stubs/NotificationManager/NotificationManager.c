/* Stand-in for the screen reader's native notification store NotificationManager.dll (Linux build of its exports). */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

/* The structs NotificationManagerInterop passes by value (sequential layout, UTF-16 strings, BOOL as int). */
typedef struct { int32_t type; const char16_t *param; } RawAction;
typedef struct { const char16_t *id; int32_t ruleType; const char16_t *app, *match; int32_t exclude; RawAction speech, braille; } RawRule;
typedef struct { const char16_t *id, *content, *app, *dateTime; } RawNotification;

/* One stored item. 'N': s = id, content, app, date time. 'R': s = id, app, match text, speech parameter,
   braille parameter; n = rule type, exclude from history, speech action type, braille action type. */
typedef struct { char kind; char16_t *s[5]; int32_t n[4]; } Item;

static char g_file[4096];
static Item *g_items;
static int g_count;

static size_t wlen(const char16_t *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static char16_t *wdup(const char16_t *s)
{
	if (!s) return NULL;
	size_t n = (wlen(s) + 1) * sizeof(char16_t);
	return memcpy(malloc(n), s, n);
}

static int weq(const char16_t *a, const char16_t *b)
{
	size_t n = wlen(a);
	return n == wlen(b) && (n == 0 || !memcmp(a, b, n * sizeof(char16_t)));
}

static int wcontains(const char16_t *text, const char16_t *part)
{
	size_t n = wlen(text), m = wlen(part);
	for (size_t i = 0; i + m <= n; i++)
		if (!memcmp(text + i, part, m * sizeof(char16_t))) return 1;
	return 0;
}

static void add(Item it) { g_items = realloc(g_items, (g_count + 1) * sizeof(Item)); g_items[g_count++] = it; }

static void drop(int i)
{
	for (int j = 0; j < 5; j++) free(g_items[i].s[j]);
	memmove(&g_items[i], &g_items[i + 1], (--g_count - i) * sizeof(Item));
}

/* File: per item its kind, five strings (code-unit count, -1 for none, then the UTF-16 units) and four ints. */
static void load(void)
{
	while (g_count) drop(0);
	FILE *f = g_file[0] ? fopen(g_file, "rb") : NULL;
	if (!f) return;
	char kind;
	while (fread(&kind, 1, 1, f) == 1)
	{
		Item it = { kind, { 0 }, { 0 } };
		for (int j = 0; j < 5; j++)
		{
			int32_t n = -1;
			if (fread(&n, 4, 1, f) == 1 && n >= 0)
			{
				it.s[j] = calloc(n + 1, sizeof(char16_t));
				if (fread(it.s[j], sizeof(char16_t), n, f) != (size_t)n) break;
			}
		}
		if (fread(it.n, 4, 4, f) != 4) { for (int j = 0; j < 5; j++) free(it.s[j]); break; }
		add(it);
	}
	fclose(f);
}

static void save(void)
{
	FILE *f = g_file[0] ? fopen(g_file, "wb") : NULL;
	if (!f) return;
	for (int i = 0; i < g_count; i++)
	{
		fwrite(&g_items[i].kind, 1, 1, f);
		for (int j = 0; j < 5; j++)
		{
			int32_t n = g_items[i].s[j] ? (int32_t)wlen(g_items[i].s[j]) : -1;
			fwrite(&n, 4, 1, f);
			if (n > 0) fwrite(g_items[i].s[j], sizeof(char16_t), n, f);
		}
		fwrite(g_items[i].n, 4, 4, f);
	}
	fclose(f);
}

/* Growing UTF-16 text with a terminating zero, allocated with malloc as the caller frees it with free. */
typedef struct { char16_t *p; size_t n, cap; } Buf;

static void put(Buf *b, char16_t c)
{
	if (b->n + 2 > b->cap) { b->cap = b->cap ? b->cap * 2 : 256; b->p = realloc(b->p, b->cap * sizeof(char16_t)); }
	b->p[b->n++] = c;
	b->p[b->n] = 0;
}

/* Writes fmt's ASCII text; %d takes an int, %b an int written as true/false, %S a UTF-16 string written as a JSON string or null. */
static void emit(Buf *b, const char *fmt, ...)
{
	va_list ap;
	va_start(ap, fmt);
	for (; *fmt; fmt++)
	{
		char tmp[16];
		if (*fmt != '%') { put(b, (unsigned char)*fmt); continue; }
		switch (*++fmt)
		{
		case 'd': snprintf(tmp, sizeof tmp, "%d", va_arg(ap, int)); emit(b, tmp); break;
		case 'b': emit(b, va_arg(ap, int) ? "true" : "false"); break;
		case 'S':
		{
			const char16_t *s = va_arg(ap, const char16_t *);
			if (!s) { emit(b, "null"); break; }
			put(b, '"');
			for (; *s; s++)
			{
				if (*s == '"' || *s == '\\') { put(b, '\\'); put(b, *s); }
				else if (*s < 0x20) { snprintf(tmp, sizeof tmp, "\\u%04x", *s); emit(b, tmp); }
				else put(b, *s);
			}
			put(b, '"');
			break;
		}
		}
	}
	va_end(ap);
}

/* Rules match a notification from their app (or any app for "Global" or none) whose content contains the match text. */
static int excluded(const Item *note)
{
	for (int i = 0; i < g_count; i++)
	{
		const Item *r = &g_items[i];
		if (r->kind == 'R' && r->n[1] && (!wlen(r->s[1]) || weq(r->s[1], u"Global") || weq(r->s[1], note->s[2]))
			&& wcontains(note->s[1], r->s[2]))
			return 1;
	}
	return 0;
}

static int findRule(const char16_t *id)
{
	for (int i = 0; i < g_count; i++)
		if (g_items[i].kind == 'R' && weq(g_items[i].s[0], id)) return i;
	return -1;
}

void SetStorageFileDirectory(const char16_t *dir)
{
	/* The directory is converted to UTF-8 for the file system. */
	size_t o = 0;
	for (; dir && *dir && o + 8 < sizeof g_file - 32; dir++)
	{
		uint32_t c = *dir;
		if (c >= 0xD800 && c < 0xDC00 && dir[1] >= 0xDC00 && dir[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++dir - 0xDC00);
		if (c < 0x80) g_file[o++] = (char)c;
		else
		{
			int extra = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
			g_file[o++] = (char)(((0xFF00 >> (extra + 1)) & 0xFF) | (c >> (6 * extra)));
			for (int k = extra - 1; k >= 0; k--) g_file[o++] = (char)(0x80 | ((c >> (6 * k)) & 0x3F));
		}
	}
	g_file[o] = 0;
	if (o) strcat(g_file, "/NotificationStorage.dat");
}

int FindAllNotifications(char16_t **json)
{
	Buf b = { 0 };
	int first = 1;
	load();
	emit(&b, "{\"notifications\":[");
	for (int i = 0; i < g_count; i++)
	{
		Item *it = &g_items[i];
		if (it->kind != 'N' || excluded(it)) continue;
		emit(&b, first ? "" : ",");
		emit(&b, "{\"NotificationId\":%S,\"Content\":%S,\"App\":%S,\"DateTime\":%S}", it->s[0], it->s[1], it->s[2], it->s[3]);
		first = 0;
	}
	emit(&b, "]}");
	*json = b.p;
	return 1;
}

void SaveNotification(RawNotification d)
{
	load();
	add((Item){ 'N', { wdup(d.id), wdup(d.content), wdup(d.app), wdup(d.dateTime), NULL }, { 0 } });
	save();
}

int FindAllRules(char16_t **json)
{
	Buf b = { 0 };
	int first = 1;
	load();
	emit(&b, "{\"Rules\":[");
	for (int i = 0; i < g_count; i++)
	{
		Item *r = &g_items[i];
		if (r->kind != 'R') continue;
		emit(&b, first ? "" : ",");
		emit(&b, "{\"RuleId\":%S,\"RuleType\":%d,\"App\":%S,\"MatchText\":%S,\"ExcludeFromHistory\":%b,"
			"\"SpeechAction\":{\"ActionType\":%d,\"ActionParameter\":%S},\"BrailleAction\":{\"ActionType\":%d,\"ActionParameter\":%S}}",
			r->s[0], r->n[0], r->s[1], r->s[2], r->n[1], r->n[2], r->s[3], r->n[3], r->s[4]);
		first = 0;
	}
	emit(&b, "]}");
	*json = b.p;
	return 1;
}

/* An empty id adds the rule with a new id (one above the highest number in use); any other id replaces that rule in place. */
void SaveRule(RawRule d)
{
	load();
	Item it = { 'R', { wdup(d.id), wdup(d.app), wdup(d.match), wdup(d.speech.param), wdup(d.braille.param) },
		{ d.ruleType, d.exclude, d.speech.type, d.braille.type } };
	int i = wlen(d.id) ? findRule(d.id) : -1;
	if (!wlen(d.id))
	{
		long next = 0;
		for (int k = 0; k < g_count; k++)
		{
			long v = 0;
			for (const char16_t *p = g_items[k].s[0]; g_items[k].kind == 'R' && p && *p >= '0' && *p <= '9'; p++) v = v * 10 + (*p - '0');
			if (v > next) next = v;
		}
		char tmp[24];
		int n = snprintf(tmp, sizeof tmp, "%ld", next + 1);
		free(it.s[0]);
		it.s[0] = calloc(n + 1, sizeof(char16_t));
		for (int k = 0; k < n; k++) it.s[0][k] = (unsigned char)tmp[k];
	}
	if (i >= 0)
	{
		for (int j = 0; j < 5; j++) free(g_items[i].s[j]);
		g_items[i] = it;
	}
	else
		add(it);
	save();
}

void DeleteRule(const char16_t *id)
{
	load();
	int i = wlen(id) ? findRule(id) : -1;
	if (i < 0) return;
	drop(i);
	save();
}

int RuleExists(RawRule d)
{
	load();
	for (int i = 0; i < g_count; i++)
		if (g_items[i].kind == 'R' && weq(g_items[i].s[1], d.app) && weq(g_items[i].s[2], d.match)) return 1;
	return 0;
}
