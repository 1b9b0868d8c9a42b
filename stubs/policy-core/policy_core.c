/*
 * A plain stand-in of the native policy engine `solletor_policy_core` that 004's PolicyCoreHost
 * loads (the real library is not in the repo). It exports the same C entry points and answers in
 * the JSON shapes of HEv2PolicyCoreContracts.cs, so the MR service can run:
 *  - it keeps per handle the last policy bundle (its text, policy_revision and policy_hash) and
 *    the lists of the last imported snapshot;
 *  - replace_policy reports policy_changed when the bundle text differs from the stored one;
 *  - export_snapshot gives those lists back with the current policy revision and hash.
 * It does NOT evaluate policies: events and ticks are accepted with no actions, usage is not
 * counted and query_status lists no targets. Built by 004's csproj with gcc (plain C11).
 */
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { char *data; size_t length; } solletor_buffer;

typedef struct {
  char *policy;
  long long policy_revision;
  char *policy_hash;   /* a JSON string token, quotes included */
  char *snapshot;      /* the last imported snapshot document */
} solletor_core;

static const char *snapshot_lists[] = {
  "active_processes", "active_app_sessions", "active_group_sessions", "active_screen_sessions",
  "user_activity", "locked_subjects", "usage_buckets", "warning_state", "blocked_state"
};

/* ---- growable output text ---- */

typedef struct { char *data; size_t length, capacity; } text;

static void put_n(text *t, const char *s, size_t n)
{
  if (t->length + n + 1 > t->capacity) {
    t->capacity = (t->length + n + 1) * 2;
    t->data = realloc(t->data, t->capacity);
  }
  memcpy(t->data + t->length, s, n);
  t->length += n;
  t->data[t->length] = '\0';
}

static void put(text *t, const char *s) { put_n(t, s, strlen(s)); }

static void put_long(text *t, long long value)
{
  char number[32];
  snprintf(number, sizeof number, "%lld", value);
  put(t, number);
}

static int answer(text *t, solletor_buffer *out, int code)
{
  out->data = t->data;
  out->length = t->length;
  return code;
}

static int fail(solletor_buffer *out, const char *error_code, const char *message)
{
  text t = {0};
  put(&t, "{\"schema_version\":1,\"type\":\"error\",\"error_code\":\"");
  put(&t, error_code);
  put(&t, "\",\"message\":\"");
  put(&t, message);
  put(&t, "\",\"retryable\":false}");
  return answer(&t, out, 1);
}

/* ---- just enough JSON scanning to find a top-level value by key ---- */

static const char *skip_space(const char *p, const char *end)
{
  while (p < end && (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n')) p++;
  return p;
}

/* Returns the end of the value that starts at p (a string, number, literal, array or object). */
static const char *skip_value(const char *p, const char *end)
{
  int depth = 0;
  if (p >= end) return end;
  do {
    if (*p == '"') {
      for (p++; p < end && *p != '"'; p++) {
        if (*p == '\\') p++;
      }
      p++;
    } else if (*p == '{' || *p == '[') {
      depth++, p++;
    } else if (*p == '}' || *p == ']') {
      depth--, p++;
    } else if (depth == 0) {
      while (p < end && !strchr(",}] \t\r\n", *p)) p++;
      return p;
    } else {
      p++;
    }
  } while (p < end && depth > 0);
  return p > end ? end : p;
}

/* Finds key in the top-level object json[0..length); sets *value_length and returns the value. */
static const char *find_value(const char *json, size_t length, const char *key, size_t *value_length)
{
  const char *end = json + length;
  const char *p = skip_space(json, end);
  size_t key_length = strlen(key);
  if (p >= end || *p++ != '{') return NULL;
  for (;;) {
    p = skip_space(p, end);
    if (p >= end || *p != '"') return NULL;
    const char *name = p + 1;
    const char *name_end = skip_value(p, end) - 1;
    p = skip_space(name_end + 1, end);
    if (p >= end || *p++ != ':') return NULL;
    p = skip_space(p, end);
    const char *value_end = skip_value(p, end);
    if ((size_t)(name_end - name) == key_length && memcmp(name, key, key_length) == 0) {
      *value_length = (size_t)(value_end - p);
      return p;
    }
    p = skip_space(value_end, end);
    if (p >= end || *p++ != ',') return NULL;
  }
}

static int is_object(const char *json, size_t length)
{
  const char *p = skip_space(json, json + length);
  return p < json + length && *p == '{';
}

/* Puts the value of key as a JSON string: a string stays as it is, anything else becomes "". */
static void put_string_field(text *t, const char *json, size_t length, const char *key)
{
  size_t n = 0;
  const char *value = json ? find_value(json, length, key, &n) : NULL;
  if (value && *value == '"') put_n(t, value, n); else put(t, "\"\"");
}

static char *copy_n(const char *s, size_t n)
{
  char *copy = malloc(n + 1);
  memcpy(copy, s, n);
  copy[n] = '\0';
  return copy;
}

static int count_items(const char *array, size_t length)
{
  const char *end = array + length;
  const char *p = skip_space(array + 1, end);
  int count = 0;
  while (p < end && *p != ']') {
    count++;
    p = skip_space(skip_value(p, end), end);
    if (p < end && *p == ',') p = skip_space(p + 1, end);
  }
  return count;
}

static void put_processing_result(text *t, solletor_core *core, const char *json, size_t length)
{
  put(t, "{\"schema_version\":1,\"type\":\"processing_result\",\"accepted\":true,\"disposition\":\"no_action\",\"event_id\":");
  put_string_field(t, json, length, "event_id");
  put(t, ",\"state_changed\":false,\"snapshot_dirty\":false,\"policy_revision\":");
  put_long(t, core->policy_revision);
  put(t, ",\"primary_reason_code\":\"\",\"reason_codes\":[],\"actions\":[]}");
}

/* ---- entry points ---- */

int solletor_core_create(const char *request, size_t length, void **handle, solletor_buffer *out)
{
  *handle = NULL;
  if (!request || !is_object(request, length)) return fail(out, "invalid_request", "config is not a JSON object");
  solletor_core *core = calloc(1, sizeof *core);
  core->policy_hash = copy_n("\"\"", 2);
  *handle = core;

  text t = {0};
  put(&t, "{\"schema_version\":1,\"type\":\"core_created\",\"platform\":");
  put_string_field(&t, request, length, "platform");
  put(&t, ",\"day_reset_time_local\":");
  put_string_field(&t, request, length, "day_reset_time_local");
  put(&t, ",\"warning_threshold_seconds\":");
  size_t n = 0;
  const char *thresholds = find_value(request, length, "warning_threshold_seconds", &n);
  if (thresholds && *thresholds == '[') put_n(&t, thresholds, n); else put(&t, "[]");
  put(&t, "}");
  return answer(&t, out, 0);
}

int solletor_core_destroy(void *handle)
{
  solletor_core *core = handle;
  if (core) {
    free(core->policy);
    free(core->policy_hash);
    free(core->snapshot);
    free(core);
  }
  return 0;
}

int solletor_core_replace_policy(void *handle, const char *request, size_t length, solletor_buffer *out)
{
  solletor_core *core = handle;
  if (!core || !request || !is_object(request, length)) return fail(out, "invalid_request", "policy bundle is not a JSON object");
  int changed = !core->policy || strlen(core->policy) != length || memcmp(core->policy, request, length) != 0;
  if (changed) {
    size_t n = 0;
    const char *value = find_value(request, length, "policy_revision", &n);
    free(core->policy);
    core->policy = copy_n(request, length);
    core->policy_revision = value ? strtoll(value, NULL, 10) : 0;
    value = find_value(request, length, "policy_hash", &n);
    free(core->policy_hash);
    core->policy_hash = value && *value == '"' ? copy_n(value, n) : copy_n("\"\"", 2);
  }

  text t = {0};
  put(&t, "{\"schema_version\":1,\"type\":\"policy_replace_result\",\"accepted\":true,\"policy_revision\":");
  put_long(&t, core->policy_revision);
  put(&t, ",\"policy_hash\":");
  put(&t, core->policy_hash);
  put(&t, changed ? ",\"policy_changed\":true,\"state_changed\":true,\"snapshot_dirty\":true}"
                  : ",\"policy_changed\":false,\"state_changed\":false,\"snapshot_dirty\":false}");
  return answer(&t, out, 0);
}

int solletor_core_submit_event(void *handle, const char *request, size_t length, solletor_buffer *out)
{
  if (!handle || !request || !is_object(request, length)) return fail(out, "invalid_request", "event is not a JSON object");
  text t = {0};
  put_processing_result(&t, handle, request, length);
  return answer(&t, out, 0);
}

int solletor_core_tick(void *handle, const char *request, size_t length, solletor_buffer *out)
{
  if (!handle || !request || !is_object(request, length)) return fail(out, "invalid_request", "tick is not a JSON object");
  text t = {0};
  put_processing_result(&t, handle, NULL, 0);
  return answer(&t, out, 0);
}

int solletor_core_query_status(void *handle, const char *request, size_t length, solletor_buffer *out)
{
  solletor_core *core = handle;
  if (!core || !request || !is_object(request, length)) return fail(out, "invalid_request", "status query is not a JSON object");
  text t = {0};
  put(&t, "{\"schema_version\":1,\"type\":\"status_snapshot\",\"subject_platform_id\":");
  put_string_field(&t, request, length, "subject_platform_id");
  put(&t, ",\"generated_at_utc\":");
  put_string_field(&t, request, length, "occurred_at_utc");
  put(&t, ",\"policy_revision\":");
  put_long(&t, core->policy_revision);
  put(&t, ",\"targets\":[]}");
  return answer(&t, out, 0);
}

int solletor_core_export_snapshot(void *handle, solletor_buffer *out)
{
  solletor_core *core = handle;
  if (!core) return fail(out, "invalid_handle", "no engine handle");
  char now[32];
  time_t seconds = time(NULL);
  strftime(now, sizeof now, "\"%Y-%m-%dT%H:%M:%SZ\"", gmtime(&seconds));

  text t = {0};
  put(&t, "{\"schema_version\":1,\"type\":\"core_snapshot\",\"exported_at_utc\":");
  put(&t, now);
  put(&t, ",\"policy_revision\":");
  put_long(&t, core->policy_revision);
  put(&t, ",\"policy_hash\":");
  put(&t, core->policy_hash);
  for (size_t i = 0; i < sizeof snapshot_lists / sizeof *snapshot_lists; i++) {
    size_t n = 0;
    const char *list = core->snapshot ? find_value(core->snapshot, strlen(core->snapshot), snapshot_lists[i], &n) : NULL;
    put(&t, ",\"");
    put(&t, snapshot_lists[i]);
    put(&t, "\":");
    if (list && *list == '[') put_n(&t, list, n); else put(&t, "[]");
  }
  put(&t, "}");
  return answer(&t, out, 0);
}

int solletor_core_import_snapshot(void *handle, const char *request, size_t length, solletor_buffer *out)
{
  solletor_core *core = handle;
  if (!core || !request || !is_object(request, length)) return fail(out, "invalid_request", "snapshot is not a JSON object");
  free(core->snapshot);
  core->snapshot = copy_n(request, length);

  size_t processes_length = 0, buckets_length = 0;
  const char *processes = find_value(request, length, "active_processes", &processes_length);
  const char *buckets = find_value(request, length, "usage_buckets", &buckets_length);
  text t = {0};
  put(&t, "{\"schema_version\":1,\"type\":\"snapshot_import_result\",\"accepted\":true,\"state_changed\":true,\"policy_revision\":");
  put_long(&t, core->policy_revision);
  put(&t, ",\"restored_active_process_count\":");
  put_long(&t, processes && *processes == '[' ? count_items(processes, processes_length) : 0);
  put(&t, ",\"restored_usage_bucket_count\":");
  put_long(&t, buckets && *buckets == '[' ? count_items(buckets, buckets_length) : 0);
  put(&t, "}");
  return answer(&t, out, 0);
}

int solletor_core_build_info(solletor_buffer *out)
{
  text t = {0};
  put(&t, "{\"schema_version\":1,\"type\":\"build_info\",\"name\":\"solletor_policy_core\",\"version\":\"0.0.0-stand-in\",\"stand_in\":true}");
  return answer(&t, out, 0);
}

void solletor_core_free_buffer(solletor_buffer buffer)
{
  free(buffer.data);
}
