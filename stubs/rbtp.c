/*
 * Stand-in for rbtp.dll, GarsaLio's native transfer engine, which can't be had here. Built as
 * librbtp.so beside the assemblies, it exports the entry points the library calls, with the
 * structure layouts of ApiStructureBase. It synchronises local folders itself and hands FTP and
 * SFTP to libcurl. The licence check always refuses: no licence is ever granted here.
 * Paths may use '\', read as '/'. Strings named rbww_/_w are UTF-16.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdarg.h>
#include <stdint.h>
#include <errno.h>
#include <fcntl.h>
#include <unistd.h>
#include <dirent.h>
#include <ftw.h>
#include <fnmatch.h>
#include <strings.h>
#include <pthread.h>
#include <sys/stat.h>
#include <curl/curl.h>

typedef uint16_t wch;
typedef void (*info_func)(void *user, int module, int severity, int wide, const wch *msg);

enum { SEV_FATAL = 1, SEV_WARNING = 2, SEV_INFO = 3, MOD_SYNC = 1, FTYPE_DIR = 1 };
enum { OP_SYNC_LTR = 28, OP_SYNC_RTL = 29, PROTO_FTP = 2, MODE_MIRROR = 16 };

static info_func info_cb, warning_cb, error_cb;
static void *translate_cb, *id_cb;
static int default_modules = 0xFFFF, default_severity = 4;
static char *license_path;

typedef struct {
	int rbc_error_code, rbc_is_fatal_error;
	char *rbc_error_message;
	wch *rbww_error_message;
	char *rbc_error_arg, *rbc_remote_error;
} rbc_error_buffer;

typedef struct {
	unsigned rbc_progress_message_count, rbww_progress_message_count, rbc_progress_name_count, rbc_sync_message_count;
	char *rbc_progress_message;
	wch *rbww_progress_message_ptr;
	char *rbc_sync_message, *rbc_current_file_name_ptr;
	int rbc_current_progress_percent;
	unsigned long long rbc_current_file_size, rbc_total_bytes_transferred;
	char message[256];
	wch wmessage[256];
	char sync_message[256], current_file[1024];
} rbc_progress_info;

typedef struct {
	char *user, *password;
	int port;
	char *home;
	int protocol;
} rbc_common_site_data;

typedef struct {
	rbc_common_site_data *csd;
	int is_passive, use_ssl, list_command, list_type, has_ls_T;
	char *ls_flags, *shell_options, *shell_path, *archiver, *uncompress, *compress;
	int preserves_mod_date, has_sftp_a_flag;
} rbc_site_data;

typedef struct {
	rbc_site_data *rbc;
	int policy, sftp_status, ssh_status;
	rbc_site_data sd;
	rbc_common_site_data csd;
	char *host;
	CURL *curl;
	pthread_mutex_t lock;
} rbp_site_data;

typedef struct strlist { char *s; struct strlist *next; } strlist;

typedef struct {
	int opcode;
	volatile int keep_going;
	rbp_site_data *control_site;
	rbc_progress_info *progress;
	int p1_run_result, p2_run_result, remote_encoding, checksum_policy;
	wch *wsrc, *wtarget, *wencoding;
	char *src, *target, *sync_id, *user_data;
	int level, modules, severity, use_filters, exclude_dot_files, preview, sync_mode;
	volatile int cancel;
	char *config_folder;
	strlist *names, *exts, *paths;
	rbc_progress_info pi;
} rbc_arg_vector;

typedef struct { char *name; int type; } rbc_file_info;
typedef struct { int count; rbc_file_info *lines; } rbc_parsed_dir_buffer;
typedef struct { char *timer_name; int active; } rbww_timer_args;

/* ---- strings ---- */

static char *copy_of(const char *s) { return s ? strdup(s) : NULL; }

static char *w2u(const wch *w)
{
	if (!w) return NULL;
	size_t n = 0;
	while (w[n]) n++;
	char *o = malloc(n * 3 + 1), *p = o;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = w[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
		if (c < 0x80) *p++ = c;
		else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
		else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
		else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
	}
	*p = 0;
	return o;
}

static wch *u2w(const char *s, wch *o, size_t cap)
{
	const unsigned char *u = (const unsigned char *)s;
	if (!o) o = malloc((cap = strlen(s) + 2) * sizeof(wch));
	size_t i = 0;
	while (*u && i + 2 < cap) {
		uint32_t c = *u++;
		int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (extra) c &= 0x3F >> extra;
		while (extra-- && (*u & 0xC0) == 0x80) c = c << 6 | (*u++ & 63);
		if (c >= 0x10000) { c -= 0x10000; o[i++] = 0xD800 | c >> 10; o[i++] = 0xDC00 | (c & 0x3FF); }
		else o[i++] = c;
	}
	o[i] = 0;
	return o;
}

static char *path_of(char *s)
{
	for (char *p = s; p && *p; p++)
		if (*p == '\\') *p = '/';
	return s;
}

static char *join(const char *a, const char *b)
{
	char *o = malloc(strlen(a) + strlen(b) + 2);
	sprintf(o, "%s%s%s", a, *a && *b && a[strlen(a) - 1] != '/' ? "/" : "", b);
	return o;
}

static char *fmt(const char *f, va_list ap)
{
	char *o = NULL;
	if (vasprintf(&o, f, ap) < 0) o = NULL;
	return o;
}

/* ---- error buffers and messages ---- */

static void set_error(rbc_error_buffer *eb, int code, int fatal, const char *arg, const char *f, ...)
{
	va_list ap;
	va_start(ap, f);
	char *m = fmt(f, ap);
	va_end(ap);
	if (!eb) { free(m); return; }
	free(eb->rbc_error_message); free(eb->rbww_error_message); free(eb->rbc_error_arg);
	eb->rbc_error_code = code;
	eb->rbc_is_fatal_error = fatal;
	eb->rbc_error_message = m;
	eb->rbww_error_message = u2w(m, NULL, 0);
	eb->rbc_error_arg = copy_of(arg);
}

static void say(rbc_arg_vector *av, info_func f, int severity, const char *text, ...)
{
	if (!f || !(av->modules & MOD_SYNC) || severity > av->severity || (f == info_cb && av->level == 0))
		return;
	va_list ap;
	va_start(ap, text);
	char *m = fmt(text, ap);
	va_end(ap);
	wch *w = u2w(m, NULL, 0);
	__sync_fetch_and_add(&av->pi.rbc_progress_message_count, 1);
	f(av, MOD_SYNC, severity, 1, w);
	free(w);
	free(m);
}

static void fail(rbc_arg_vector *av, rbc_error_buffer *eb, int code, int fatal, const char *arg, const char *text)
{
	set_error(eb, code, fatal, arg, "%s%s%s", text, arg ? ": " : "", arg ? arg : "");
	say(av, error_cb, SEV_FATAL, "%s", eb->rbc_error_message);
}

rbc_error_buffer *new_rbc_error_buffer(int err)
{
	rbc_error_buffer *eb = calloc(1, sizeof *eb);
	eb->rbc_error_code = err;
	return eb;
}

void free_rbc_error_buffer(rbc_error_buffer **p)
{
	if (!p || !*p) return;
	free((*p)->rbc_error_message); free((*p)->rbww_error_message);
	free((*p)->rbc_error_arg); free((*p)->rbc_remote_error);
	free(*p);
	*p = NULL;
}

void rbc_set_info_func(info_func f) { info_cb = f; }
void rbc_set_warning_func(info_func f) { warning_cb = f; }
void rbc_set_error_func(info_func f) { error_cb = f; }
void rbc_set_win_translate_func(void *f) { translate_cb = f; }
void rbc_set_win_id_func(void *f) { id_cb = f; }

void rbc_set_log_attributes(rbc_arg_vector *av, int modules, int severity)
{
	if (av) { av->modules = modules; av->severity = severity; }
	else { default_modules = modules; default_severity = severity; }
}

/* ---- licence: always refused ---- */

int rbc_set_license_path(const char *path)
{
	free(license_path);
	license_path = copy_of(path);
	return 1;
}

static int refuse(rbc_error_buffer *eb)
{
	set_error(eb, 1, 1, "rbtp stand-in 1.0",
		"No licence: this stand-in for the transfer engine grants none (licence folder %s)",
		license_path ? license_path : "not set");
	free(eb->rbc_remote_error);
	eb->rbc_remote_error = strdup("never");
	return 0;
}

int rbc_can_run(rbc_error_buffer *eb) { return refuse(eb); }
int rbc__ll(rbc_error_buffer *eb) { return refuse(eb); }

/* ---- site data and arg vectors ---- */

rbp_site_data *new_rbp_site_data_w(const char *host, int proto, int port, const char *user, const char *password,
	const char *home, const char *shell_path, int list_command, int list_type, int is_passive, const char *ls_flags,
	const char *archiver, const char *unarchiver, int archiver_type, const char *archive_flags,
	const char *unarchive_flags, const char *compress, const char *uncompress, int has_ls_T, int sftp_a_flag,
	int preserves_mod_date, int ssh_mode, int use_ssl, int sftp_status, int ssh_status, int proxy_type,
	const char *proxy_server, const char *proxy_user, const char *proxy_password, int proxy_port)
{
	rbp_site_data *s = calloc(1, sizeof *s);
	s->rbc = &s->sd;
	s->sd.csd = &s->csd;
	s->host = copy_of(host);
	s->csd.user = copy_of(user);
	s->csd.password = copy_of(password);
	s->csd.port = port;
	s->csd.home = home && *home ? copy_of(home) : NULL;
	s->csd.protocol = proto;
	s->sd.is_passive = is_passive;
	s->sd.use_ssl = use_ssl;
	s->sd.list_command = list_command;
	s->sd.list_type = list_type;
	s->sd.has_ls_T = has_ls_T;
	s->sd.ls_flags = copy_of(ls_flags);
	s->sd.shell_path = copy_of(shell_path);
	s->sd.archiver = copy_of(archiver);
	s->sd.compress = copy_of(compress);
	s->sd.uncompress = copy_of(uncompress);
	s->sd.preserves_mod_date = preserves_mod_date;
	s->sd.has_sftp_a_flag = sftp_a_flag;
	s->sftp_status = sftp_status;
	s->ssh_status = ssh_status;
	pthread_mutex_init(&s->lock, NULL);
	return s;
}

void rbp_close_site(rbc_arg_vector *av, rbp_site_data *s)
{
	if (!s) return;
	pthread_mutex_lock(&s->lock);
	if (s->curl) curl_easy_cleanup(s->curl);
	s->curl = NULL;
	pthread_mutex_unlock(&s->lock);
}

void free_rbp_site_data(rbp_site_data **p)
{
	rbp_site_data *s = p ? *p : NULL;
	if (!s) return;
	rbp_close_site(NULL, s);
	free(s->host); free(s->csd.user); free(s->csd.password); free(s->csd.home);
	free(s->sd.ls_flags); free(s->sd.shell_path); free(s->sd.archiver);
	free(s->sd.compress); free(s->sd.uncompress);
	pthread_mutex_destroy(&s->lock);
	free(s);
	*p = NULL;
}

static wch *wdup(const wch *w)
{
	if (!w) return NULL;
	size_t n = 0;
	while (w[n]) n++;
	wch *o = malloc((n + 1) * sizeof(wch));
	memcpy(o, w, (n + 1) * sizeof(wch));
	return o;
}

rbc_arg_vector *new_rbc_arg_vector(rbp_site_data *control_site, rbp_site_data *target_site, void *src_vector, int op)
{
	rbc_arg_vector *av = calloc(1, sizeof *av);
	av->opcode = op;
	av->keep_going = 1;
	av->control_site = control_site;
	av->progress = &av->pi;
	av->pi.rbc_progress_message = av->pi.message;
	av->pi.rbww_progress_message_ptr = av->pi.wmessage;
	av->pi.rbc_sync_message = av->pi.sync_message;
	av->pi.rbc_current_file_name_ptr = av->pi.current_file;
	av->modules = default_modules;
	av->severity = default_severity;
	av->level = 1;
	return av;
}

rbc_arg_vector *new_rbc_arg_vector_w(int op, int log_level, int log_modules, int need_init,
	const wch *sync_name, const wch *encoding_name, const wch *config_folder, const wch *wsrc, const wch *wtarget,
	const char *src, const char *target, const char *sync_id, void *user_data, rbp_site_data *control_site,
	rbp_site_data *target_site, int remote_encoding, int checksum_policy, int use_filters, int exclude_dot_files,
	int root_only, int scheduled, int preview, int one_pass, int sync_mode, int p1, int p2, int flags)
{
	rbc_arg_vector *av = new_rbc_arg_vector(control_site, target_site, NULL, op);
	av->level = log_level;
	av->wsrc = wdup(wsrc);
	av->wtarget = wdup(wtarget);
	av->wencoding = wdup(encoding_name);
	av->src = copy_of(src);
	av->target = copy_of(target);
	av->sync_id = copy_of(sync_id);
	av->config_folder = path_of(w2u(config_folder));
	av->remote_encoding = remote_encoding;
	av->checksum_policy = checksum_policy;
	av->use_filters = use_filters;
	av->exclude_dot_files = exclude_dot_files;
	av->preview = preview;
	av->sync_mode = sync_mode;
	av->p1_run_result = p1;
	av->p2_run_result = p2;
	return av;
}

static int add_to(strlist **list, const wch *w, const char *s)
{
	strlist *n = malloc(sizeof *n);
	n->s = w ? w2u(w) : copy_of(s ? s : "");
	n->next = *list;
	*list = n;
	return 1;
}

int rbc_add_to_names_to_exclude(rbc_arg_vector *av, const wch *w, const char *s) { return add_to(&av->names, w, s); }
int rbc_add_to_extensions_to_exclude(rbc_arg_vector *av, const wch *w, const char *s) { return add_to(&av->exts, w, s); }
int rbc_add_to_paths_to_exclude(rbc_arg_vector *av, const wch *w, const char *s)
{
	add_to(&av->paths, w, s);
	path_of(av->paths->s);
	return 1;
}

static void free_list(strlist *l)
{
	while (l) { strlist *n = l->next; free(l->s); free(l); l = n; }
}

void free_rbc_arg_vector(rbc_arg_vector **p)
{
	rbc_arg_vector *av = p ? *p : NULL;
	if (!av) return;
	free(av->wsrc); free(av->wtarget); free(av->wencoding);
	free(av->src); free(av->target); free(av->sync_id); free(av->config_folder);
	free_list(av->names); free_list(av->exts); free_list(av->paths);
	free(av);
	*p = NULL;
}

/* ---- remote sites through libcurl ---- */

typedef struct { char *data; size_t len; } membuf;

static size_t to_membuf(char *p, size_t size, size_t n, void *userp)
{
	membuf *b = userp;
	b->data = realloc(b->data, b->len + size * n + 1);
	memcpy(b->data + b->len, p, size * n);
	b->len += size * n;
	b->data[b->len] = 0;
	return size * n;
}

static int keep_going_cb(void *p, curl_off_t a, curl_off_t b, curl_off_t c, curl_off_t d)
{
	rbc_arg_vector *av = p;
	return !av->keep_going || av->cancel;
}

static char *site_url(rbp_site_data *s, const char *path, int dir)
{
	int ftp = s->csd.protocol == PROTO_FTP;
	size_t n = strlen(path);
	char *o = malloc(strlen(s->host ? s->host : "") + n * 3 + 32), *p = o;
	p += sprintf(p, "%s://%s:%d/%s", ftp ? "ftp" : "sftp", s->host ? s->host : "",
		s->csd.port ? s->csd.port : ftp ? 21 : 22, ftp && *path == '/' ? "%2F" : "");
	for (const unsigned char *c = (const unsigned char *)path + (*path == '/'); *c; c++)
		p += strchr("-._~/", *c) || (*c >= '0' && *c <= '9') || ((*c | 32) >= 'a' && (*c | 32) <= 'z')
			? sprintf(p, "%c", *c) : sprintf(p, "%%%02X", *c);
	if (dir && p[-1] != '/') *p++ = '/';
	*p = 0;
	return o;
}

/* Runs one request on the site's connection; on failure the error buffer says why. */
static int site_request(rbc_arg_vector *av, rbp_site_data *s, rbc_error_buffer *eb, const char *path, int dir,
	void (*setup)(CURL *, void *), void *arg)
{
	char err[CURL_ERROR_SIZE] = "";
	pthread_mutex_lock(&s->lock);
	if (!s->curl) s->curl = curl_easy_init();
	CURL *c = s->curl;
	curl_easy_reset(c);
	char *url = site_url(s, path, dir);
	curl_easy_setopt(c, CURLOPT_URL, url);
	curl_easy_setopt(c, CURLOPT_USERNAME, s->csd.user ? s->csd.user : "anonymous");
	curl_easy_setopt(c, CURLOPT_PASSWORD, s->csd.password ? s->csd.password : "");
	curl_easy_setopt(c, CURLOPT_ERRORBUFFER, err);
	curl_easy_setopt(c, CURLOPT_NOPROGRESS, 0L);
	curl_easy_setopt(c, CURLOPT_XFERINFOFUNCTION, keep_going_cb);
	curl_easy_setopt(c, CURLOPT_XFERINFODATA, av);
	curl_easy_setopt(c, CURLOPT_CONNECTTIMEOUT, 20L);
	curl_easy_setopt(c, CURLOPT_SSL_VERIFYPEER, 0L);
	curl_easy_setopt(c, CURLOPT_SSH_KNOWNHOSTS, NULL);
	if (s->sd.use_ssl == 1) curl_easy_setopt(c, CURLOPT_USE_SSL, (long)CURLUSESSL_TRY);
	setup(c, arg);
	CURLcode rc = curl_easy_perform(c);
	char *entry = NULL;
	if (rc == CURLE_OK && !s->csd.home && curl_easy_getinfo(c, CURLINFO_FTP_ENTRY_PATH, &entry) == CURLE_OK && entry)
		s->csd.home = strdup(entry);
	pthread_mutex_unlock(&s->lock);
	free(url);
	if (rc == CURLE_OK) return 1;
	int fatal = rc == CURLE_COULDNT_CONNECT || rc == CURLE_COULDNT_RESOLVE_HOST || rc == CURLE_LOGIN_DENIED
		|| rc == CURLE_OPERATION_TIMEDOUT || rc == CURLE_UNSUPPORTED_PROTOCOL;
	set_error(eb, rc, fatal, path, "%s", *err ? err : curl_easy_strerror(rc));
	return 0;
}

static void setup_list(CURL *c, void *buf)
{
	curl_easy_setopt(c, CURLOPT_WRITEFUNCTION, to_membuf);
	curl_easy_setopt(c, CURLOPT_WRITEDATA, buf);
}

static void setup_quote(CURL *c, void *cmds)
{
	curl_easy_setopt(c, CURLOPT_QUOTE, cmds);
	curl_easy_setopt(c, CURLOPT_NOBODY, 1L);
}

static int site_command(rbc_arg_vector *av, rbp_site_data *s, rbc_error_buffer *eb, const char *ftp_cmd,
	const char *sftp_cmd, const char *path)
{
	int ftp = s->csd.protocol == PROTO_FTP;
	char *cmd = malloc(strlen(path) + 16);
	sprintf(cmd, ftp ? "%s %s" : "%s \"%s\"", ftp ? ftp_cmd : sftp_cmd, path);
	struct curl_slist *cmds = curl_slist_append(NULL, cmd);
	int ok = site_request(av, s, eb, "/", 1, setup_quote, cmds);
	curl_slist_free_all(cmds);
	free(cmd);
	return ok;
}

typedef struct { char *name; int dir; long long size, mtime; long nsec; } entry;

/* Reads "ls -l" lines, as FTP LIST and libcurl's SFTP listings give them. */
static int parse_listing(char *text, entry **out)
{
	int n = 0;
	*out = NULL;
	for (char *line = strtok(text, "\r\n"); line; line = strtok(NULL, "\r\n")) {
		char perm[16];
		long long size;
		int off = 0;
		if (sscanf(line, "%15s %*s %*s %*s %lld %*s %*s %*s %n", perm, &size, &off) < 2 || !off)
			continue;
		char *name = line + off, *arrow = perm[0] == 'l' ? strstr(name, " -> ") : NULL;
		if (arrow) *arrow = 0;
		if (!strcmp(name, ".") || !strcmp(name, ".."))
			continue;
		*out = realloc(*out, (n + 1) * sizeof **out);
		(*out)[n++] = (entry){ strdup(name), perm[0] == 'd', size };
	}
	return n;
}

static int remote_list(rbc_arg_vector *av, rbp_site_data *s, rbc_error_buffer *eb, const char *path, entry **out)
{
	membuf b = { NULL, 0 };
	av->cancel = 0;
	if (!site_request(av, s, eb, path, 1, setup_list, &b)) {
		free(b.data);
		return -1;
	}
	int n = b.data ? parse_listing(b.data, out) : 0;
	free(b.data);
	return n;
}

unsigned char rbp_load_dir(rbc_arg_vector *av, rbc_error_buffer *eb, rbc_parsed_dir_buffer **target, const char *dir,
	int mode)
{
	if (!av || !av->control_site) {
		set_error(eb, 22, 1, dir, "No remote site");
		return 0;
	}
	entry *e = NULL;
	int n = remote_list(av, av->control_site, eb, dir ? dir : "/", &e);
	if (n < 0) return 0;
	rbc_parsed_dir_buffer *b = calloc(1, sizeof *b);
	b->count = n;
	b->lines = calloc(n ? n : 1, sizeof *b->lines);
	for (int i = 0; i < n; i++)
		b->lines[i] = (rbc_file_info){ e[i].name, e[i].dir ? FTYPE_DIR : 0 };
	free(e);
	*target = b;
	return 1;
}

void free_rbc_parsed_dir_buffer(rbc_parsed_dir_buffer **p)
{
	if (!p || !*p) return;
	for (int i = 0; i < (*p)->count; i++) free((*p)->lines[i].name);
	free((*p)->lines);
	free(*p);
	*p = NULL;
}

unsigned char rbp_newfile(rbc_arg_vector *av, rbc_error_buffer *eb, const char *path, int type)
{
	if (!av || !av->control_site || type != FTYPE_DIR) {
		set_error(eb, 22, 0, path, "Only folders can be created on a remote site");
		return 0;
	}
	return site_command(av, av->control_site, eb, "MKD", "mkdir", path);
}

int rbp_cancel_batch_op(rbc_arg_vector *av)
{
	if (av) av->cancel = 1;
	return av != NULL;
}

/* ---- synchronisation ---- */

typedef struct {
	rbc_arg_vector *av;
	rbc_error_buffer *eb;
	char *root[2];
	int remote[2];
	char *abort_file;
	int copied, deleted, errors;
} job;

static int stopped(job *j)
{
	if (j->av->keep_going && access(j->abort_file, F_OK) == 0) {
		unlink(j->abort_file);
		j->av->keep_going = 0;
	}
	return !j->av->keep_going;
}

static int in_list(strlist *l, const char *s, int by_extension)
{
	for (; l; l = l->next) {
		const char *x = l->s + (by_extension && l->s[0] == '.');
		const char *dot = by_extension ? strrchr(s, '.') : NULL;
		if (by_extension ? dot && !strcasecmp(dot + 1, x) : !fnmatch(x, s, 0))
			return 1;
	}
	return 0;
}

static int excluded(job *j, const char *name, const char *rel)
{
	if (j->av->exclude_dot_files && name[0] == '.')
		return 1;
	if (!j->av->use_filters)
		return 0;
	char *full = join(j->root[0], rel);
	int hit = 0;
	for (strlist *p = j->av->paths; p && !hit; p = p->next)
		hit = !fnmatch(p->s, rel, 0) || !fnmatch(p->s, full, 0);
	free(full);
	return hit || in_list(j->av->names, name, 0) || in_list(j->av->exts, name, 1);
}

static int by_name(const void *a, const void *b)
{
	return strcmp(((const entry *)a)->name, ((const entry *)b)->name);
}

/* Lists one folder of a side; a missing local target folder lists empty. */
static int list_side(job *j, int side, const char *rel, entry **out)
{
	char *path = join(j->root[side], rel);
	int n = 0;
	*out = NULL;
	if (j->remote[side]) {
		n = remote_list(j->av, j->av->control_site, j->eb, path, out);
	} else {
		DIR *d = opendir(path);
		struct dirent *de;
		struct stat st;
		if (!d && (errno != ENOENT || side == 0)) {
			set_error(j->eb, errno, 1, path, "%s", strerror(errno));
			n = -1;
		}
		while (d && (de = readdir(d))) {
			char *f = join(path, de->d_name);
			if (strcmp(de->d_name, ".") && strcmp(de->d_name, "..") && stat(f, &st) == 0) {
				*out = realloc(*out, (n + 1) * sizeof **out);
				(*out)[n++] = (entry){ strdup(de->d_name), S_ISDIR(st.st_mode), st.st_size, st.st_mtim.tv_sec, st.st_mtim.tv_nsec };
			}
			free(f);
		}
		if (d) closedir(d);
	}
	free(path);
	if (n > 0) qsort(*out, n, sizeof **out, by_name);
	return n;
}

static void free_entries(entry *e, int n)
{
	for (int i = 0; i < n; i++) free(e[i].name);
	free(e);
}

static int make_dir(job *j, int side, const char *rel)
{
	char *path = join(j->root[side], rel);
	int ok = j->remote[side] ? site_command(j->av, j->av->control_site, j->eb, "MKD", "mkdir", path)
		: mkdir(path, 0777) == 0 || errno == EEXIST;
	free(path);
	return ok;
}

static int remove_tree(const char *p, const struct stat *st, int flag, struct FTW *f) { return remove(p); }

static int remove_item(job *j, const char *rel, int dir)
{
	char *path = join(j->root[1], rel);
	int ok = 1;
	if (j->remote[1] && dir) {
		entry *e;
		int n = list_side(j, 1, rel, &e);
		for (int i = 0; i < n && ok; i++) {
			char *sub = join(rel, e[i].name);
			ok = remove_item(j, sub, e[i].dir);
			free(sub);
		}
		if (n > 0) free_entries(e, n);
		ok = ok && n >= 0 && site_command(j->av, j->av->control_site, j->eb, "RMD", "rmdir", path);
	} else if (j->remote[1]) {
		ok = site_command(j->av, j->av->control_site, j->eb, "DELE", "rm", path);
	} else {
		ok = nftw(path, remove_tree, 16, FTW_DEPTH | FTW_PHYS) == 0;
	}
	free(path);
	return ok;
}

static void setup_upload(CURL *c, void *f)
{
	struct stat st;
	fstat(fileno(f), &st);
	curl_easy_setopt(c, CURLOPT_UPLOAD, 1L);
	curl_easy_setopt(c, CURLOPT_READDATA, f);
	curl_easy_setopt(c, CURLOPT_INFILESIZE_LARGE, (curl_off_t)st.st_size);
	curl_easy_setopt(c, CURLOPT_FTP_CREATE_MISSING_DIRS, (long)CURLFTP_CREATE_DIR);
}

static void setup_download(CURL *c, void *f)
{
	curl_easy_setopt(c, CURLOPT_WRITEDATA, f);
}

/* Copies one file from the source to the target, keeping its modification time locally. */
static int copy_file(job *j, const char *rel, const entry *e)
{
	char *from = join(j->root[0], rel), *to = join(j->root[1], rel);
	char *tmp = malloc(strlen(to) + 16);
	sprintf(tmp, "%s.rbtp-part", to);
	int ok = 0;
	FILE *in = NULL, *out = NULL;
	if (j->remote[1]) {
		if ((in = fopen(from, "rb")))
			ok = site_request(j->av, j->av->control_site, j->eb, to, 0, setup_upload, in);
	} else if ((out = fopen(tmp, "wb"))) {
		if (j->remote[0]) {
			ok = site_request(j->av, j->av->control_site, j->eb, from, 0, setup_download, out);
		} else if ((in = fopen(from, "rb"))) {
			char buf[65536];
			size_t n;
			ok = 1;
			while (ok && (n = fread(buf, 1, sizeof buf, in)) > 0)
				ok = fwrite(buf, 1, n, out) == n && !stopped(j);
		}
		ok = fclose(out) == 0 && ok;
		if (ok && !j->remote[0]) {
			struct timespec times[2] = { { e->mtime, e->nsec }, { e->mtime, e->nsec } };
			utimensat(AT_FDCWD, tmp, times, 0);
		}
		ok = ok && rename(tmp, to) == 0;
		if (!ok) unlink(tmp);
	}
	if (in) fclose(in);
	if (!ok && j->eb->rbc_error_code == 0)
		set_error(j->eb, errno ? errno : 5, 0, rel, "%s", strerror(errno ? errno : EIO));
	free(from); free(to); free(tmp);
	return ok;
}

static void progress(job *j, const char *rel, const entry *e, int done)
{
	rbc_progress_info *pi = &j->av->pi;
	snprintf(pi->current_file, sizeof pi->current_file, "%s", rel);
	pi->rbc_current_file_size = e->size;
	pi->rbc_current_progress_percent = done ? 100 : 0;
	if (done) {
		pi->rbc_total_bytes_transferred += e->size;
		pi->rbc_progress_name_count++;
	}
}

static void item_failed(job *j, const char *what, const char *rel)
{
	j->errors++;
	say(j->av, error_cb, SEV_FATAL, "Could not %s %s: %s", what, rel, j->eb->rbc_error_message);
}

static int sync_folder(job *j, const char *rel)
{
	entry *src, *dst = NULL;
	int ns = list_side(j, 0, rel, &src), nt = 0;
	if (ns < 0) return 0;
	if (ns > 0 || (j->av->sync_mode & MODE_MIRROR))
		nt = list_side(j, 1, rel, &dst);
	if (nt < 0) {
		item_failed(j, "read folder", *rel ? rel : j->root[1]);
		nt = 0;
	}
	const char *verb = j->av->preview ? "Would copy" : "Copied";
	for (int i = 0; i < ns && !stopped(j); i++) {
		entry *e = &src[i], key = { e->name }, *t = nt ? bsearch(&key, dst, nt, sizeof *dst, by_name) : NULL;
		char *sub = join(rel, e->name);
		if (excluded(j, e->name, sub)) {
		} else if (e->dir) {
			if (!t && !j->av->preview && !make_dir(j, 1, sub))
				item_failed(j, "create folder", sub);
			else if (!t)
				say(j->av, info_cb, SEV_INFO, "%s folder %s", j->av->preview ? "Would create" : "Created", sub);
			if (!sync_folder(j, sub))
				item_failed(j, "read folder", sub);
		} else if (!t || t->dir || t->size != e->size || (!j->remote[0] && !j->remote[1] && (t->mtime != e->mtime || t->nsec != e->nsec))) {
			progress(j, sub, e, 0);
			if (!j->av->preview && !copy_file(j, sub, e)) {
				if (!stopped(j)) item_failed(j, "copy", sub);
			} else {
				progress(j, sub, e, 1);
				j->copied++;
				say(j->av, info_cb, SEV_INFO, "%s %s (%lld bytes)", verb, sub, e->size);
			}
		}
		free(sub);
	}
	for (int i = 0; i < nt && (j->av->sync_mode & MODE_MIRROR) && !stopped(j); i++) {
		entry key = { dst[i].name };
		char *sub = join(rel, dst[i].name);
		if (!(ns && bsearch(&key, src, ns, sizeof *src, by_name)) && !excluded(j, dst[i].name, sub)) {
			if (!j->av->preview && !remove_item(j, sub, dst[i].dir)) {
				item_failed(j, "delete", sub);
			} else {
				j->deleted++;
				say(j->av, info_cb, SEV_INFO, "%s %s", j->av->preview ? "Would delete" : "Deleted", sub);
			}
		}
		free(sub);
	}
	if (ns > 0) free_entries(src, ns);
	if (nt > 0) free_entries(dst, nt);
	return 1;
}

static char *side_root(rbc_arg_vector *av, int remote, const wch *w, const char *s)
{
	return path_of(remote ? copy_of(s ? s : "/") : w2u(w));
}

unsigned char rbww_sync_folder(rbc_arg_vector *av, rbc_error_buffer *eb)
{
	job j = { av, eb };
	j.remote[0] = av->opcode == OP_SYNC_RTL;
	j.remote[1] = av->opcode == OP_SYNC_LTR;
	if ((j.remote[0] || j.remote[1]) && !av->control_site) {
		fail(av, eb, 22, 1, NULL, "A remote synchronisation needs a site");
		return 0;
	}
	j.root[0] = side_root(av, j.remote[0], av->wsrc, av->src);
	j.root[1] = side_root(av, j.remote[1], av->wtarget, av->target);
	const char *folder = av->config_folder ? av->config_folder : ".";
	const char *key = strrchr(folder, '/') ? strrchr(folder, '/') + 1 : folder;
	j.abort_file = malloc(strlen(folder) + strlen(key) + 8);
	sprintf(j.abort_file, "%s/%s.abort", folder, key);
	memset(av->pi.message, 0, sizeof av->pi.message);
	av->pi.rbc_total_bytes_transferred = 0;
	say(av, info_cb, SEV_INFO, "%s %s to %s", av->preview ? "Preview of" : "Synchronizing", j.root[0], j.root[1]);
	if (!av->preview) {
		job k = j;
		k.eb = new_rbc_error_buffer(0);
		make_dir(&k, 1, "");
		free_rbc_error_buffer(&k.eb);
	}
	int ok = sync_folder(&j, "");
	if (stopped(&j)) {
		fail(av, eb, 4, 0, NULL, "Synchronization aborted");
		ok = 0;
	} else if (!ok) {
		if (!eb->rbc_error_code) set_error(eb, 2, 1, j.root[0], "Could not read the source folder");
		eb->rbc_is_fatal_error = 1;
		say(av, error_cb, SEV_FATAL, "Synchronization failed: %s", eb->rbc_error_message);
	} else if (j.errors) {
		set_error(eb, 5, 0, NULL, "%d items could not be synchronized", j.errors);
		ok = 0;
	}
	if (j.copied + j.deleted == 0)
		snprintf(av->pi.message, sizeof av->pi.message, "NOTHING NEW TO TRANSFER");
	else
		snprintf(av->pi.message, sizeof av->pi.message, "%d files %s, %d deleted (%llu bytes)", j.copied,
			av->preview ? "to transfer" : "transferred", j.deleted, av->pi.rbc_total_bytes_transferred);
	u2w(av->pi.message, av->pi.wmessage, 256);
	snprintf(av->pi.sync_message, sizeof av->pi.sync_message, "%s", av->pi.message);
	av->pi.rbc_sync_message_count = 1;
	av->p1_run_result = ok;
	av->p2_run_result = ok && !av->preview;
	say(av, info_cb, SEV_INFO, "Summary: %s", av->pi.message);
	free(j.root[0]); free(j.root[1]); free(j.abort_file);
	return ok;
}

int rbww_delete_folder(const wch *folder)
{
	char *path = path_of(w2u(folder));
	if (!path) return 0;
	nftw(path, remove_tree, 16, FTW_DEPTH | FTW_PHYS);
	int gone = access(path, F_OK) != 0;
	free(path);
	return gone;
}

/* ---- wake timers: named and cancelled; no device is woken here ---- */

rbww_timer_args *rbww_set_waketimer(rbc_arg_vector *av, rbc_error_buffer *eb, const char *name, long long seconds)
{
	rbww_timer_args *t = calloc(1, sizeof *t);
	t->timer_name = copy_of(name);
	t->active = 1;
	if (av) say(av, info_cb, SEV_INFO, "Wake timer %s set for %lld seconds from now", name, seconds);
	return t;
}

void rbww_cancel_wake_timer(rbww_timer_args *t)
{
	if (t) t->active = 0;
}

void rbww_free_timer_args(rbww_timer_args **p)
{
	if (!p || !*p) return;
	free((*p)->timer_name);
	free(*p);
	*p = NULL;
}
