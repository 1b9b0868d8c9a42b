/*
 * A plain stand-in of the native policy engine `solletor_policy_core` that 004's PolicyCoreHost
 * loads (the real library is not in the repo). It exports the same C entry points and answers in
 * the JSON of HEv2PolicyCoreContracts.cs and PolicyCoreSnapshot.cs, working out only what 004's
 * code reads from its answers:
 *  - targets per child of the policy bundle (child_policies[].user_sid): "screen:device" when
 *    screen_time.device_daily_limit_minutes is set, and one per policies[] row under its effective
 *    tracking key ("web" for a "web:" key, else "app"), with blocked_now, temporary_unlock_until
 *    and the day's daily_overrides (add_minutes, block, unblock, temporary_unlock);
 *  - usage per subject, key and usage date (the day starts at the config's day_reset_time_local),
 *    counted from the time between events and ticks while the child's screen session is active,
 *    and per app while a process the row names runs (per web key while its site is open);
 *    remote_usage_observed adds its seconds. The state is the snapshot's lists, so
 *    import_snapshot/export_snapshot carry it;
 *  - query_status: limit, remaining time, usage and state of each target;
 *  - actions: a warning as the remaining time passes each of the config's thresholds, once, and
 *    a block with the target's running processes when it is used up or blocked.
 * Schedules, groups' visibility, path classes, unknown-app and class defaults, screen:global and
 * web categories are not evaluated. Built by 004's csproj with gcc (C11) against Debian's cJSON.
 */
#define _DEFAULT_SOURCE
#include <ctype.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <cjson/cJSON.h>

typedef struct { char *data; size_t length; } solletor_buffer;

typedef struct {
  int day_reset_minutes;
  cJSON *thresholds;      /* the config's warning thresholds in seconds, ascending */
  double lease_seconds;   /* how long a screen session counts without a sign of activity */
  char *policy_text;
  cJSON *policy;
  long long policy_revision;
  char *policy_hash;
  cJSON *state;           /* the snapshot's lists */
  long long next_action;
} solletor_core;

static const char *snapshot_lists[] = {
  "active_processes", "active_app_sessions", "active_group_sessions", "active_screen_sessions",
  "user_activity", "locked_subjects", "usage_buckets", "warning_state", "blocked_state"
};

#define MAX_TARGETS 128
#define KEY_SIZE 256

typedef struct {
  const char *kind;       /* "screen_time", "app" or "web" */
  char key[KEY_SIZE];
  char display[KEY_SIZE];
  long long limit;        /* seconds; 0 is no limit */
  int blocked;
  double unlock_until;    /* 0 is none */
} target;

typedef struct {
  const char *state;
  const char *reason;
  long long used;
  long long remaining;
} verdict;

/* ---- answers ---- */

static int answer(cJSON *json, solletor_buffer *out, int code)
{
  out->data = cJSON_PrintUnformatted(json);
  out->length = out->data ? strlen(out->data) : 0;
  cJSON_Delete(json);
  return code;
}

static int fail(solletor_buffer *out, const char *error_code, const char *message)
{
  cJSON *error = cJSON_CreateObject();
  cJSON_AddNumberToObject(error, "schema_version", 1);
  cJSON_AddStringToObject(error, "type", "error");
  cJSON_AddStringToObject(error, "error_code", error_code);
  cJSON_AddStringToObject(error, "message", message);
  cJSON_AddBoolToObject(error, "retryable", 0);
  return answer(error, out, 1);
}

static cJSON *parse_object(const char *request, size_t length)
{
  cJSON *json = request ? cJSON_ParseWithLength(request, length) : NULL;
  if (json && !cJSON_IsObject(json)) {
    cJSON_Delete(json);
    json = NULL;
  }
  return json;
}

/* ---- fields ---- */

static int same(const char *left, const char *right) { return strcasecmp(left, right) == 0; }

static const char *text_of(const cJSON *object, const char *key)
{
  const cJSON *item = cJSON_GetObjectItemCaseSensitive(object, key);
  return cJSON_IsString(item) ? item->valuestring : "";
}

static double number_of(const cJSON *object, const char *key, double fallback)
{
  const cJSON *item = cJSON_GetObjectItemCaseSensitive(object, key);
  return cJSON_IsNumber(item) ? item->valuedouble : fallback;
}

static void put_field(cJSON *object, const char *key, cJSON *value)
{
  if (cJSON_GetObjectItemCaseSensitive(object, key)) cJSON_ReplaceItemInObjectCaseSensitive(object, key, value);
  else cJSON_AddItemToObject(object, key, value);
}

static void trim_into(char *out, size_t size, const char *text)
{
  while (isspace((unsigned char)*text)) text++;
  size_t n = strlen(text);
  while (n > 0 && isspace((unsigned char)text[n - 1])) n--;
  if (n >= size) n = size - 1;
  memcpy(out, text, n);
  out[n] = '\0';
}

/* An app name as AppPolicy.NormalizeAppName gives it: trimmed, ".exe" added when missing. */
static void app_name_into(char *out, size_t size, const char *app)
{
  trim_into(out, size, app);
  size_t n = strlen(out);
  if (n > 0 && (n < 4 || !same(out + n - 4, ".exe"))) snprintf(out + n, size - n, ".exe");
}

/* A row's tracking key as AppPolicy.EffectiveTrackingKey builds it. */
static void row_key_into(char *out, size_t size, const cJSON *row)
{
  char group[KEY_SIZE - 8];
  trim_into(group, sizeof group, text_of(row, "group_id"));
  if (*group) {
    snprintf(out, size, "group:%s", group);
    return;
  }
  trim_into(out, size, text_of(row, "app_key"));
  if (!*out) app_name_into(out, size, text_of(row, "app"));
}

/* ---- time ---- */

static long long days_from_civil(long long y, unsigned m, unsigned d)
{
  y -= m <= 2;
  long long era = (y >= 0 ? y : y - 399) / 400;
  unsigned yoe = (unsigned)(y - era * 400);
  unsigned doy = (153 * (m > 2 ? m - 3 : m + 9) + 2) / 5 + d - 1;
  unsigned doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
  return era * 146097 + (long long)doe - 719468;
}

static void civil_from_days(long long z, int *y, int *m, int *d)
{
  z += 719468;
  long long era = (z >= 0 ? z : z - 146096) / 146097;
  unsigned doe = (unsigned)(z - era * 146097);
  unsigned yoe = (doe - doe / 1460 + doe / 36524 - doe / 146096) / 365;
  unsigned doy = doe - (365 * yoe + yoe / 4 - yoe / 100);
  unsigned mp = (5 * doy + 2) / 153;
  *d = (int)(doy - (153 * mp + 2) / 5 + 1);
  *m = (int)(mp < 10 ? mp + 3 : mp - 9);
  *y = (int)((long long)yoe + era * 400 + (*m <= 2));
}

static long long floor_div(long long value, long long divisor)
{
  return value / divisor - (value % divisor < 0);
}

/* Reads an ISO 8601 instant ("2025-03-01T12:00:00.5+01:00" or "...Z") as Unix seconds. */
static int parse_time(const char *text, double *seconds)
{
  int year, month, day, hour, minute, used = 0;
  double second;
  if (sscanf(text, "%d-%d-%dT%d:%d:%lf%n", &year, &month, &day, &hour, &minute, &second, &used) != 6) return 0;
  const char *zone = text + used;
  int offset = 0, zone_hours, zone_minutes;
  if ((*zone == '+' || *zone == '-') && sscanf(zone + 1, "%d:%d", &zone_hours, &zone_minutes) == 2) {
    offset = (zone_hours * 60 + zone_minutes) * (*zone == '-' ? -1 : 1);
  }
  *seconds = days_from_civil(year, (unsigned)month, (unsigned)day) * 86400.0 + hour * 3600 + minute * 60 + second - offset * 60;
  return 1;
}

static double time_of(const cJSON *object, const char *key, double fallback)
{
  double seconds;
  return parse_time(text_of(object, key), &seconds) ? seconds : fallback;
}

static cJSON *time_value(double seconds)
{
  long long ms = (long long)(seconds * 1000 + 0.5);
  long long days = floor_div(ms, 86400000), rest = ms - days * 86400000;
  int year, month, day;
  char text[40];
  civil_from_days(days, &year, &month, &day);
  snprintf(text, sizeof text, "%04d-%02d-%02dT%02lld:%02lld:%02lld.%03lldZ", year, month, day,
           rest / 3600000, rest / 60000 % 60, rest / 1000 % 60, rest % 1000);
  return cJSON_CreateString(text);
}

/* The usage day of an instant: local times before the day reset count toward the day before. */
static void usage_date_into(char out[16], const solletor_core *core, double now, const cJSON *request)
{
  long long local = (long long)(now + number_of(request, "local_offset_minutes", 0) * 60) - core->day_reset_minutes * 60LL;
  int year, month, day;
  civil_from_days(floor_div(local, 86400), &year, &month, &day);
  snprintf(out, 16, "%04d-%02d-%02d", year, month, day);
}

static double request_time(const cJSON *request)
{
  return time_of(request, "occurred_at_utc", (double)time(NULL));
}

/* ---- state ---- */

static cJSON *list(solletor_core *core, const char *name)
{
  cJSON *items = cJSON_GetObjectItemCaseSensitive(core->state, name);
  if (!cJSON_IsArray(items)) {
    items = cJSON_CreateArray();
    put_field(core->state, name, items);
  }
  return items;
}

static cJSON *find_entry(solletor_core *core, const char *name, const char *subject, const char *key, const char *date)
{
  cJSON *entry;
  cJSON_ArrayForEach(entry, list(core, name)) {
    if (same(text_of(entry, "subject_platform_id"), subject)
        && (!key || same(text_of(entry, "tracking_key"), key))
        && (!date || strcmp(text_of(entry, "usage_date"), date) == 0)) return entry;
  }
  return NULL;
}

static cJSON *new_entry(solletor_core *core, const char *name, const char *subject, const char *key, const char *date)
{
  cJSON *entry = cJSON_CreateObject();
  cJSON_AddStringToObject(entry, "subject_platform_id", subject);
  if (key) cJSON_AddStringToObject(entry, "tracking_key", key);
  if (date) cJSON_AddStringToObject(entry, "usage_date", date);
  cJSON_AddItemToArray(list(core, name), entry);
  return entry;
}

static void remove_entry(solletor_core *core, const char *name, cJSON *entry)
{
  cJSON_Delete(cJSON_DetachItemViaPointer(list(core, name), entry));
}

static cJSON *usage_counters(const cJSON *usage)
{
  static const char *counters[] = { "foreground_seconds", "background_seconds", "idle_seconds", "locked_seconds" };
  cJSON *breakdown = cJSON_CreateObject();
  for (size_t i = 0; i < sizeof counters / sizeof *counters; i++) {
    cJSON_AddNumberToObject(breakdown, counters[i], number_of(usage, counters[i], 0));
  }
  return breakdown;
}

static cJSON *usage_of(solletor_core *core, const char *subject, const char *key, const char *date, int create)
{
  cJSON *bucket = find_entry(core, "usage_buckets", subject, key, date);
  if (!bucket && !create) return NULL;
  if (!bucket) bucket = new_entry(core, "usage_buckets", subject, key, date);
  cJSON *usage = cJSON_GetObjectItemCaseSensitive(bucket, "usage");
  if (!cJSON_IsObject(usage)) {
    usage = usage_counters(NULL);
    put_field(bucket, "usage", usage);
  }
  return usage;
}

static void add_usage(solletor_core *core, const char *subject, const char *key, const char *date, const char *counter, double seconds)
{
  cJSON *usage = usage_of(core, subject, key, date, 1);
  put_field(usage, counter, cJSON_CreateNumber(number_of(usage, counter, 0) + seconds));
}

static long long billable_seconds(solletor_core *core, const char *subject, const char *key, const char *date)
{
  cJSON *usage = usage_of(core, subject, key, date, 0);
  return usage ? (long long)(number_of(usage, "foreground_seconds", 0) + number_of(usage, "background_seconds", 0)) : 0;
}

/* Starts the subject's screen session, or marks it active now. */
static void touch_session(solletor_core *core, const char *subject, double now)
{
  cJSON *session = find_entry(core, "active_screen_sessions", subject, NULL, NULL);
  if (!session) {
    session = new_entry(core, "active_screen_sessions", subject, NULL, NULL);
    cJSON_AddItemToObject(session, "active_since_utc", time_value(now));
    cJSON_AddItemToObject(session, "last_accounted_utc", time_value(now));
  }
  put_field(session, "last_known_active_utc", time_value(now));
}

/* ---- policy ---- */

static cJSON *child_policy(solletor_core *core, const char *subject)
{
  cJSON *child;
  cJSON_ArrayForEach(child, cJSON_GetObjectItemCaseSensitive(core->policy, "child_policies")) {
    if (same(text_of(child, "user_sid"), subject)) return child;
  }
  return NULL;
}

static target *find_target(target *targets, int count, const char *key)
{
  for (int i = 0; i < count; i++) {
    if (same(targets[i].key, key)) return &targets[i];
  }
  return NULL;
}

static int build_targets(const cJSON *child, const char *date, target *targets)
{
  int count = 0;
  const cJSON *minutes = cJSON_GetObjectItemCaseSensitive(cJSON_GetObjectItemCaseSensitive(child, "screen_time"), "device_daily_limit_minutes");
  if (cJSON_IsNumber(minutes)) {
    target *t = memset(&targets[count++], 0, sizeof *targets);
    t->kind = "screen_time";
    strcpy(t->key, "screen:device");
    strcpy(t->display, "Screen Time (This Device)");
    t->limit = (long long)minutes->valuedouble * 60;
  }

  const cJSON *row;
  cJSON_ArrayForEach(row, cJSON_GetObjectItemCaseSensitive(child, "policies")) {
    char key[KEY_SIZE];
    row_key_into(key, sizeof key, row);
    target *t = find_target(targets, count, key);
    if (!*key || (!t && count == MAX_TARGETS)) continue;
    if (!t) {
      int grouped = strncmp(key, "group:", 6) == 0;
      t = memset(&targets[count++], 0, sizeof *targets);
      t->kind = strncasecmp(key, "web:", 4) == 0 ? "web" : "app";
      strcpy(t->key, key);
      trim_into(t->display, sizeof t->display, grouped ? text_of(row, "group_display_name") : "");
      if (!*t->display) trim_into(t->display, sizeof t->display, text_of(row, "display_name"));
      if (!*t->display) trim_into(t->display, sizeof t->display, text_of(row, "app"));
      t->limit = (long long)number_of(row, grouped ? "group_daily_limit_minutes" : "daily_limit_minutes", 0) * 60;
    }
    if (cJSON_IsTrue(cJSON_GetObjectItemCaseSensitive(row, "blocked_now"))) t->blocked = 1;
    t->unlock_until = time_of(row, "temporary_unlock_until", t->unlock_until);
  }

  const cJSON *entry;
  cJSON_ArrayForEach(entry, cJSON_GetObjectItemCaseSensitive(child, "daily_overrides")) {
    char key[KEY_SIZE];
    trim_into(key, sizeof key, text_of(entry, "tracking_key"));
    target *t = find_target(targets, count, key);
    if (!t || strcmp(text_of(entry, "applies_to_date"), date) != 0) continue;
    const char *type = text_of(entry, "override_type");
    if (same(type, "add_minutes") && t->limit > 0) t->limit += (long long)number_of(entry, "value_minutes", 0) * 60;
    else if (same(type, "block")) t->blocked = 1;
    else if (same(type, "unblock")) t->blocked = 0;
    else if (same(type, "temporary_unlock")) t->unlock_until = time_of(entry, "value_timestamp", t->unlock_until);
  }
  return count;
}

/* True when a policies[] row under this key names the process. */
static int row_names_process(const cJSON *child, const char *key, const char *process_name)
{
  char name[KEY_SIZE], row_key[KEY_SIZE], app[KEY_SIZE];
  app_name_into(name, sizeof name, process_name);
  const cJSON *row;
  cJSON_ArrayForEach(row, cJSON_GetObjectItemCaseSensitive(child, "policies")) {
    row_key_into(row_key, sizeof row_key, row);
    app_name_into(app, sizeof app, text_of(row, "app"));
    if (same(row_key, key) && *app && same(app, name)) return 1;
  }
  return 0;
}

/* How many of the subject's processes (app) or open sites (web) a target has; ids gets the processes. */
static int target_runtimes(solletor_core *core, const cJSON *child, const char *subject, const target *t, cJSON *ids)
{
  int count = 0;
  cJSON *entry;
  if (strcmp(t->kind, "web") == 0) {
    cJSON_ArrayForEach(entry, list(core, "active_app_sessions")) {
      count += same(text_of(entry, "subject_platform_id"), subject) && same(text_of(entry, "tracking_key"), t->key);
    }
  } else if (strcmp(t->kind, "app") == 0) {
    cJSON_ArrayForEach(entry, list(core, "active_processes")) {
      if (!same(text_of(entry, "subject_platform_id"), subject) || !row_names_process(child, t->key, text_of(entry, "raw_process_name"))) continue;
      count++;
      if (ids) cJSON_AddItemToArray(ids, cJSON_CreateNumber(number_of(entry, "process_id", 0)));
    }
  }
  return count;
}

static void judge(solletor_core *core, const cJSON *child, const char *subject, const target *t, const char *date, double now, verdict *v)
{
  v->used = billable_seconds(core, subject, t->key, date);
  v->remaining = t->limit > v->used ? t->limit - v->used : 0;
  v->reason = "";
  if (t->unlock_until > now) {
    v->state = v->reason = "temporary_unlock";
  } else if (t->blocked) {
    v->state = v->reason = "blocked_override";
  } else if (t->limit > 0 && v->used >= t->limit) {
    v->state = "blocked";
    v->reason = strcmp(t->kind, "screen_time") == 0 ? "blocked_screen_time_exhausted" : "blocked_quota_exhausted";
  } else if (strcmp(t->kind, "screen_time") == 0) {
    v->state = find_entry(core, "active_screen_sessions", subject, NULL, NULL) ? "active" : "idle";
  } else {
    v->state = target_runtimes(core, child, subject, t, NULL) > 0 ? "active" : "idle";
  }
}

/* ---- accounting ---- */

static int has_process(solletor_core *core, const char *subject)
{
  return find_entry(core, "active_processes", subject, NULL, NULL) != NULL;
}

static void count_usage(solletor_core *core, const char *subject, const char *date, long long seconds)
{
  cJSON *activity = find_entry(core, "user_activity", subject, NULL, NULL);
  if (*text_of(activity, "idle_started_at_utc")) {
    add_usage(core, subject, "screen:device", date, "idle_seconds", (double)seconds);
    return;
  }
  add_usage(core, subject, "screen:device", date, "foreground_seconds", (double)seconds);
  const cJSON *child = child_policy(core, subject);
  target targets[MAX_TARGETS];
  int count = build_targets(child, date, targets);
  for (int i = 0; i < count; i++) {
    if (strcmp(targets[i].kind, "screen_time") != 0 && target_runtimes(core, child, subject, &targets[i], NULL) > 0) {
      add_usage(core, subject, targets[i].key, date, "foreground_seconds", (double)seconds);
    }
  }
}

/* Counts the time since the last accounting of each active screen session; ends stale sessions. */
static int account(solletor_core *core, double now, const char *date)
{
  int changed = 0;
  cJSON *session = list(core, "active_screen_sessions")->child, *next;
  for (; session; session = next) {
    next = session->next;
    const char *subject = text_of(session, "subject_platform_id");
    int running = has_process(core, subject);
    double since = time_of(session, "active_since_utc", now);
    double known = running ? now : time_of(session, "last_known_active_utc", since);
    double accounted = time_of(session, "last_accounted_utc", since);
    double end = now < known + core->lease_seconds ? now : known + core->lease_seconds;
    if (end - accounted >= 1) {
      long long seconds = (long long)(end - accounted);
      count_usage(core, subject, date, seconds);
      put_field(session, "last_accounted_utc", time_value(accounted + seconds));
      if (running) put_field(session, "last_known_active_utc", time_value(now));
      changed = 1;
    }
    if (!running && now > known + core->lease_seconds) {
      remove_entry(core, "active_screen_sessions", session);
      changed = 1;
    }
  }

  cJSON *site = list(core, "active_app_sessions")->child;
  for (; site; site = next) {
    next = site->next;
    if (now > time_of(site, "last_known_active_utc", now) + core->lease_seconds) {
      remove_entry(core, "active_app_sessions", site);
      changed = 1;
    }
  }
  return changed;
}

/* ---- events ---- */

static void add_process(solletor_core *core, const cJSON *payload, double now)
{
  const char *subject = text_of(payload, "subject_platform_id");
  double process_id = number_of(payload, "process_id", 0);
  if (!*subject || process_id <= 0) return;
  cJSON *entry;
  cJSON_ArrayForEach(entry, list(core, "active_processes")) {
    if (number_of(entry, "process_id", 0) == process_id) {
      remove_entry(core, "active_processes", entry);
      break;
    }
  }
  entry = new_entry(core, "active_processes", subject, NULL, NULL);
  cJSON_AddNumberToObject(entry, "process_id", process_id);
  cJSON_AddStringToObject(entry, "raw_process_name", text_of(payload, "raw_process_name"));
  cJSON_AddStringToObject(entry, "app_tracking_key", text_of(payload, "raw_process_name"));
  cJSON_AddStringToObject(entry, "app_key", "");
  cJSON_AddStringToObject(entry, "display_name", text_of(payload, "raw_process_name"));
  if (*text_of(payload, "normalized_path")) cJSON_AddStringToObject(entry, "bin_path", text_of(payload, "normalized_path"));
  cJSON_AddItemToObject(entry, "process_started_at_utc", time_value(time_of(payload, "process_started_at_utc", now)));
  touch_session(core, subject, now);
}

static void stop_process(solletor_core *core, const cJSON *payload)
{
  const char *subject = text_of(payload, "subject_platform_id");
  cJSON *entry;
  cJSON_ArrayForEach(entry, list(core, "active_processes")) {
    if (number_of(entry, "process_id", 0) == number_of(payload, "process_id", -1)
        && (!*subject || same(text_of(entry, "subject_platform_id"), subject))) {
      remove_entry(core, "active_processes", entry);
      return;
    }
  }
}

/* Open sites: each visit opens or refreshes the session of the web targets its domain matches. */
static void open_sites(solletor_core *core, const cJSON *observations, double now, const char *date)
{
  const cJSON *observation;
  cJSON *entry, *next;
  cJSON_ArrayForEach(observation, observations) {
    const char *subject = text_of(observation, "subject_platform_id");
    if (!cJSON_IsFalse(cJSON_GetObjectItemCaseSensitive(observation, "keep_other_web_sessions"))) continue;
    for (entry = list(core, "active_app_sessions")->child; entry; entry = next) {
      next = entry->next;
      if (same(text_of(entry, "subject_platform_id"), subject)) remove_entry(core, "active_app_sessions", entry);
    }
  }

  cJSON_ArrayForEach(observation, observations) {
    const char *subject = text_of(observation, "subject_platform_id"), *domain = text_of(observation, "web_domain");
    if (!*subject || !*domain) continue;
    target targets[MAX_TARGETS];
    int count = build_targets(child_policy(core, subject), date, targets);
    for (int i = 0; i < count; i++) {
      const char *site = strncasecmp(targets[i].key, "web:", 4) == 0 ? targets[i].key + 4 : targets[i].key;
      size_t site_length = strlen(site), domain_length = strlen(domain);
      int matches = strcmp(targets[i].kind, "web") == 0 && site_length > 0
        && (same(domain, site) || (domain_length > site_length && domain[domain_length - site_length - 1] == '.' && same(domain + domain_length - site_length, site)));
      if (!matches) continue;
      entry = find_entry(core, "active_app_sessions", subject, targets[i].key, NULL);
      if (!entry) {
        entry = new_entry(core, "active_app_sessions", subject, targets[i].key, NULL);
        cJSON_AddStringToObject(entry, "display_name", targets[i].display);
        cJSON_AddItemToObject(entry, "active_since_utc", time_value(now));
      }
      put_field(entry, "last_known_active_utc", time_value(now));
    }
    touch_session(core, subject, now);
  }
}

static void apply_batch(solletor_core *core, const cJSON *payload, double now, const char *date)
{
  const cJSON *observations = cJSON_GetObjectItemCaseSensitive(payload, "observations"), *observation;
  if (same(text_of(payload, "scope"), "web")) {
    open_sites(core, observations, now, date);
    return;
  }
  cJSON_Delete(cJSON_DetachItemFromObjectCaseSensitive(core->state, "active_processes"));
  cJSON_ArrayForEach(observation, observations) add_process(core, observation, now);
}

static void record_activity(solletor_core *core, const cJSON *payload, double now, int active)
{
  const char *subject = text_of(payload, "subject_platform_id");
  if (!*subject) return;
  cJSON *activity = find_entry(core, "user_activity", subject, NULL, NULL);
  if (!activity) activity = new_entry(core, "user_activity", subject, NULL, NULL);
  if (active) {
    put_field(activity, "idle_started_at_utc", cJSON_CreateNull());
    touch_session(core, subject, now);
    return;
  }
  const cJSON *process_id = cJSON_GetObjectItemCaseSensitive(payload, "process_id");
  put_field(activity, "foreground_process_id", cJSON_IsNumber(process_id) ? cJSON_CreateNumber(process_id->valuedouble) : cJSON_CreateNull());
  if (!*text_of(activity, "idle_started_at_utc")) put_field(activity, "idle_started_at_utc", time_value(now));
}

/* ---- actions ---- */

static void add_action(solletor_core *core, cJSON *actions, const char *type, const char *subject, const target *t,
                       const char *reason, const char *kind, long long remaining, cJSON *process_ids)
{
  char id[40];
  snprintf(id, sizeof id, "act-%lld", ++core->next_action);
  cJSON *action = cJSON_CreateObject();
  cJSON_AddStringToObject(action, "action_id", id);
  cJSON_AddStringToObject(action, "action_type", type);
  cJSON_AddStringToObject(action, "subject_platform_id", subject);
  cJSON_AddStringToObject(action, "tracking_key", t->key);
  cJSON_AddStringToObject(action, "display_name", t->display);
  cJSON_AddStringToObject(action, "reason_code", reason);
  cJSON_AddStringToObject(action, "notification_kind", kind);
  cJSON_AddNumberToObject(action, "remaining_seconds", (double)remaining);
  cJSON_AddItemToObject(action, "process_ids", process_ids ? process_ids : cJSON_CreateArray());
  cJSON_AddItemToArray(actions, action);
}

/* A warning as the remaining time passes a threshold, once: warning_state keeps the smallest threshold
 * passed, which rises again without a warning when time is given back. */
static int warn(solletor_core *core, cJSON *actions, const char *subject, const target *t, const char *date, long long remaining)
{
  double passed = 0;
  const cJSON *threshold;
  cJSON_ArrayForEach(threshold, core->thresholds) {
    if (remaining <= threshold->valuedouble) {
      passed = threshold->valuedouble;
      break;
    }
  }
  cJSON *record = find_entry(core, "warning_state", subject, t->key, date);
  double recorded = number_of(record, "threshold_seconds", 0);
  if (passed == recorded) return 0;
  if (passed == 0) {
    remove_entry(core, "warning_state", record);
    return 1;
  }
  if (!record) record = new_entry(core, "warning_state", subject, t->key, date);
  put_field(record, "threshold_seconds", cJSON_CreateNumber(passed));
  if (recorded == 0 || passed < recorded) add_action(core, actions, "notify", subject, t, "warning_threshold", "warning", remaining, NULL);
  return 1;
}

static int evaluate(solletor_core *core, double now, const char *date, cJSON *actions)
{
  int changed = 0;
  const cJSON *child;
  cJSON_ArrayForEach(child, cJSON_GetObjectItemCaseSensitive(core->policy, "child_policies")) {
    const char *subject = text_of(child, "user_sid");
    target targets[MAX_TARGETS];
    int count = build_targets(child, date, targets);
    for (int i = 0; i < count; i++) {
      const target *t = &targets[i];
      verdict v;
      judge(core, child, subject, t, date, now, &v);
      cJSON *blocked = find_entry(core, "blocked_state", subject, t->key, date);
      if (strncmp(v.state, "blocked", 7) != 0) {
        if (blocked) remove_entry(core, "blocked_state", blocked);
        changed |= blocked != NULL;
        if (t->limit > 0 && strcmp(v.state, "temporary_unlock") != 0) changed |= warn(core, actions, subject, t, date, v.remaining);
        continue;
      }
      cJSON *process_ids = cJSON_CreateArray();
      if (!blocked) new_entry(core, "blocked_state", subject, t->key, date);
      if (target_runtimes(core, child, subject, t, process_ids) > 0 || !blocked) {
        add_action(core, actions, "block", subject, t, v.reason, "blocked", v.remaining, process_ids);
        changed = 1;
      } else {
        cJSON_Delete(process_ids);
      }
    }
  }
  return changed;
}

static int processing_result(solletor_core *core, const cJSON *request, double now, const char *date, int changed, solletor_buffer *out)
{
  cJSON *actions = cJSON_CreateArray(), *reasons = cJSON_CreateArray(), *action;
  changed |= evaluate(core, now, date, actions);
  cJSON_ArrayForEach(action, actions) cJSON_AddItemToArray(reasons, cJSON_CreateString(text_of(action, "reason_code")));

  cJSON *result = cJSON_CreateObject();
  cJSON_AddNumberToObject(result, "schema_version", 1);
  cJSON_AddStringToObject(result, "type", "processing_result");
  cJSON_AddBoolToObject(result, "accepted", 1);
  cJSON_AddStringToObject(result, "disposition", actions->child ? "actions" : "no_action");
  cJSON_AddStringToObject(result, "event_id", text_of(request, "event_id"));
  cJSON_AddBoolToObject(result, "state_changed", changed);
  cJSON_AddBoolToObject(result, "snapshot_dirty", changed);
  cJSON_AddNumberToObject(result, "policy_revision", (double)core->policy_revision);
  cJSON_AddStringToObject(result, "primary_reason_code", actions->child ? text_of(actions->child, "reason_code") : "");
  cJSON_AddItemToObject(result, "reason_codes", reasons);
  cJSON_AddItemToObject(result, "actions", actions);
  return answer(result, out, 0);
}

/* ---- entry points ---- */

int solletor_core_create(const char *request, size_t length, void **handle, solletor_buffer *out)
{
  *handle = NULL;
  cJSON *config = parse_object(request, length);
  if (!config) return fail(out, "invalid_request", "config is not a JSON object");
  solletor_core *core = calloc(1, sizeof *core);
  int hours = 0, minutes = 0;
  sscanf(text_of(config, "day_reset_time_local"), "%d:%d", &hours, &minutes);
  core->day_reset_minutes = hours * 60 + minutes;
  cJSON *thresholds = cJSON_GetObjectItemCaseSensitive(config, "warning_threshold_seconds");
  core->thresholds = cJSON_IsArray(thresholds) ? cJSON_Duplicate(thresholds, 1) : cJSON_CreateArray();
  core->lease_seconds = number_of(config, "lease_duration_seconds", 300);
  core->policy_hash = strdup("");
  core->state = cJSON_CreateObject();
  *handle = core;

  cJSON *created = cJSON_CreateObject();
  cJSON_AddNumberToObject(created, "schema_version", 1);
  cJSON_AddStringToObject(created, "type", "core_created");
  cJSON_AddStringToObject(created, "platform", text_of(config, "platform"));
  cJSON_AddStringToObject(created, "day_reset_time_local", text_of(config, "day_reset_time_local"));
  cJSON_AddItemToObject(created, "warning_threshold_seconds", cJSON_Duplicate(core->thresholds, 1));
  cJSON_Delete(config);
  return answer(created, out, 0);
}

int solletor_core_destroy(void *handle)
{
  solletor_core *core = handle;
  if (core) {
    cJSON_Delete(core->thresholds);
    free(core->policy_text);
    cJSON_Delete(core->policy);
    free(core->policy_hash);
    cJSON_Delete(core->state);
    free(core);
  }
  return 0;
}

int solletor_core_replace_policy(void *handle, const char *request, size_t length, solletor_buffer *out)
{
  solletor_core *core = handle;
  cJSON *bundle = core ? parse_object(request, length) : NULL;
  if (!bundle) return fail(out, "invalid_request", "policy bundle is not a JSON object");
  int changed = !core->policy_text || strlen(core->policy_text) != length || memcmp(core->policy_text, request, length) != 0;
  if (changed) {
    free(core->policy_text);
    core->policy_text = strndup(request, length);
    cJSON_Delete(core->policy);
    core->policy = bundle;
    core->policy_revision = (long long)number_of(bundle, "policy_revision", 0);
    free(core->policy_hash);
    core->policy_hash = strdup(text_of(bundle, "policy_hash"));
  } else {
    cJSON_Delete(bundle);
  }

  cJSON *result = cJSON_CreateObject();
  cJSON_AddNumberToObject(result, "schema_version", 1);
  cJSON_AddStringToObject(result, "type", "policy_replace_result");
  cJSON_AddBoolToObject(result, "accepted", 1);
  cJSON_AddNumberToObject(result, "policy_revision", (double)core->policy_revision);
  cJSON_AddStringToObject(result, "policy_hash", core->policy_hash);
  cJSON_AddBoolToObject(result, "policy_changed", changed);
  cJSON_AddBoolToObject(result, "state_changed", changed);
  cJSON_AddBoolToObject(result, "snapshot_dirty", changed);
  return answer(result, out, 0);
}

int solletor_core_submit_event(void *handle, const char *request, size_t length, solletor_buffer *out)
{
  solletor_core *core = handle;
  cJSON *event = core ? parse_object(request, length) : NULL;
  if (!event) return fail(out, "invalid_request", "event is not a JSON object");
  double now = request_time(event);
  char date[16];
  usage_date_into(date, core, now, event);
  int changed = account(core, now, date);

  const char *type = text_of(event, "event_type");
  const cJSON *payload = cJSON_GetObjectItemCaseSensitive(event, "payload");
  int known = 1;
  if (strcmp(type, "process_started") == 0) add_process(core, payload, now);
  else if (strcmp(type, "process_stopped") == 0) stop_process(core, payload);
  else if (strcmp(type, "process_snapshot_batch") == 0) apply_batch(core, payload, now, date);
  else if (strcmp(type, "foreground_app_changed") == 0) record_activity(core, payload, now, 0);
  else if (strcmp(type, "session_activity") == 0) record_activity(core, payload, now, 1);
  else if (strcmp(type, "remote_usage_observed") == 0) {
    add_usage(core, text_of(payload, "subject_platform_id"), text_of(payload, "tracking_key"), text_of(payload, "usage_date"),
              "foreground_seconds", number_of(payload, "remote_consumed_seconds", 0));
  } else known = 0;

  int code = processing_result(core, event, now, date, changed || known, out);
  cJSON_Delete(event);
  return code;
}

int solletor_core_tick(void *handle, const char *request, size_t length, solletor_buffer *out)
{
  solletor_core *core = handle;
  cJSON *tick = core ? parse_object(request, length) : NULL;
  if (!tick) return fail(out, "invalid_request", "tick is not a JSON object");
  double now = request_time(tick);
  char date[16];
  usage_date_into(date, core, now, tick);
  int code = processing_result(core, tick, now, date, account(core, now, date), out);
  cJSON_Delete(tick);
  return code;
}

int solletor_core_query_status(void *handle, const char *request, size_t length, solletor_buffer *out)
{
  solletor_core *core = handle;
  cJSON *query = core ? parse_object(request, length) : NULL;
  if (!query) return fail(out, "invalid_request", "status query is not a JSON object");
  double now = request_time(query);
  char date[16];
  usage_date_into(date, core, now, query);
  account(core, now, date);

  const char *subject = text_of(query, "subject_platform_id");
  int include_ids = cJSON_IsTrue(cJSON_GetObjectItemCaseSensitive(query, "include_runtime_ids"));
  const cJSON *child = child_policy(core, subject);
  target targets[MAX_TARGETS];
  int count = child ? build_targets(child, date, targets) : 0;
  cJSON *list_json = cJSON_CreateArray();
  for (int i = 0; i < count; i++) {
    const target *t = &targets[i];
    verdict v;
    judge(core, child, subject, t, date, now, &v);
    cJSON *ids = cJSON_CreateArray();
    int runtimes = strcmp(t->kind, "app") == 0 ? target_runtimes(core, child, subject, t, ids) : 0;
    const cJSON *usage = usage_of(core, subject, t->key, date, 0);
    cJSON *summary = cJSON_CreateObject();
    cJSON_AddNumberToObject(summary, "billable_seconds", (double)v.used);
    cJSON_AddItemToObject(summary, "persisted", usage_counters(usage));
    cJSON_AddItemToObject(summary, "live", usage_counters(NULL));
    cJSON_AddItemToObject(summary, "total", usage_counters(usage));

    cJSON *item = cJSON_CreateObject();
    cJSON_AddStringToObject(item, "target_kind", t->kind);
    cJSON_AddStringToObject(item, "tracking_key", t->key);
    cJSON_AddStringToObject(item, "display_name", t->display);
    cJSON_AddNumberToObject(item, "daily_limit_seconds", (double)t->limit);
    cJSON_AddNumberToObject(item, "remaining_seconds", (double)v.remaining);
    cJSON_AddStringToObject(item, "state", v.state);
    cJSON_AddStringToObject(item, "reason_code", v.reason);
    cJSON_AddNumberToObject(item, "active_runtime_count", runtimes);
    if (t->unlock_until > now) cJSON_AddItemToObject(item, "temporary_unlock_until", time_value(t->unlock_until));
    cJSON_AddItemToObject(item, "usage", summary);
    if (include_ids) cJSON_AddItemToObject(item, "active_runtime_ids", ids);
    else cJSON_Delete(ids);
    cJSON_AddItemToArray(list_json, item);
  }

  cJSON *status = cJSON_CreateObject();
  cJSON_AddNumberToObject(status, "schema_version", 1);
  cJSON_AddStringToObject(status, "type", "status_snapshot");
  cJSON_AddStringToObject(status, "subject_platform_id", subject);
  cJSON_AddItemToObject(status, "generated_at_utc", time_value(now));
  cJSON_AddNumberToObject(status, "policy_revision", (double)core->policy_revision);
  cJSON_AddItemToObject(status, "targets", list_json);
  cJSON_Delete(query);
  return answer(status, out, 0);
}

int solletor_core_export_snapshot(void *handle, solletor_buffer *out)
{
  solletor_core *core = handle;
  if (!core) return fail(out, "invalid_handle", "no engine handle");
  cJSON *snapshot = cJSON_CreateObject();
  cJSON_AddNumberToObject(snapshot, "schema_version", 1);
  cJSON_AddStringToObject(snapshot, "type", "core_snapshot");
  cJSON_AddItemToObject(snapshot, "exported_at_utc", time_value((double)time(NULL)));
  cJSON_AddNumberToObject(snapshot, "policy_revision", (double)core->policy_revision);
  cJSON_AddStringToObject(snapshot, "policy_hash", core->policy_hash);
  for (size_t i = 0; i < sizeof snapshot_lists / sizeof *snapshot_lists; i++) {
    cJSON_AddItemToObject(snapshot, snapshot_lists[i], cJSON_Duplicate(list(core, snapshot_lists[i]), 1));
  }
  return answer(snapshot, out, 0);
}

int solletor_core_import_snapshot(void *handle, const char *request, size_t length, solletor_buffer *out)
{
  solletor_core *core = handle;
  cJSON *snapshot = core ? parse_object(request, length) : NULL;
  if (!snapshot) return fail(out, "invalid_request", "snapshot is not a JSON object");
  cJSON_Delete(core->state);
  core->state = cJSON_CreateObject();
  for (size_t i = 0; i < sizeof snapshot_lists / sizeof *snapshot_lists; i++) {
    cJSON *items = cJSON_DetachItemFromObjectCaseSensitive(snapshot, snapshot_lists[i]);
    cJSON_AddItemToObject(core->state, snapshot_lists[i], cJSON_IsArray(items) ? items : cJSON_CreateArray());
    if (!cJSON_IsArray(items)) cJSON_Delete(items);
  }
  cJSON_Delete(snapshot);

  cJSON *result = cJSON_CreateObject();
  cJSON_AddNumberToObject(result, "schema_version", 1);
  cJSON_AddStringToObject(result, "type", "snapshot_import_result");
  cJSON_AddBoolToObject(result, "accepted", 1);
  cJSON_AddBoolToObject(result, "state_changed", 1);
  cJSON_AddNumberToObject(result, "policy_revision", (double)core->policy_revision);
  cJSON_AddNumberToObject(result, "restored_active_process_count", cJSON_GetArraySize(list(core, "active_processes")));
  cJSON_AddNumberToObject(result, "restored_usage_bucket_count", cJSON_GetArraySize(list(core, "usage_buckets")));
  return answer(result, out, 0);
}

int solletor_core_build_info(solletor_buffer *out)
{
  cJSON *info = cJSON_CreateObject();
  cJSON_AddNumberToObject(info, "schema_version", 1);
  cJSON_AddStringToObject(info, "type", "build_info");
  cJSON_AddStringToObject(info, "name", "solletor_policy_core");
  cJSON_AddStringToObject(info, "version", "0.0.0-stand-in");
  cJSON_AddBoolToObject(info, "stand_in", 1);
  return answer(info, out, 0);
}

void solletor_core_free_buffer(solletor_buffer buffer)
{
  free(buffer.data);
}
