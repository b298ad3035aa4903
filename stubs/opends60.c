/* Stand-in for SQL Server's Open Data Services (opends60.dll): one procedure call's parameters,
   as the host hands them to an extended stored procedure, and what the procedure sends back.
   The srv_* calls are the procedure's side; the ods_* calls are the host's, for the example
   and the tests. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_PARAMS 8
#define MAX_MESSAGES 8

typedef struct {
    unsigned char type;
    int length, max_length; /* max_length > 0 only for an output parameter */
    char *data;             /* NULL for a NULL value */
} param;

typedef struct {
    int count, messages_sent, done_status;
    param params[MAX_PARAMS];
    char *messages[MAX_MESSAGES];
} srv_proc;

srv_proc *ods_open(void)
{
    return calloc(1, sizeof(srv_proc));
}

static void set_value(param *p, const void *data, int length)
{
    free(p->data);
    p->data = NULL;
    p->length = 0;
    if (data) {
        p->data = malloc(length + 1);
        memcpy(p->data, data, length);
        p->data[length] = 0;
        p->length = length;
    }
}

/* The call's parameter of this 1-based number, or NULL when it has none. */
static param *find(srv_proc *call, int number)
{
    return number >= 1 && number <= call->count ? &call->params[number - 1] : NULL;
}

/* Adds the next parameter; data NULL gives a NULL value. */
int ods_param(srv_proc *call, unsigned char type, const void *data, int length, int max_length)
{
    if (call->count == MAX_PARAMS)
        return 0;
    param *p = &call->params[call->count++];
    p->type = type;
    p->max_length = max_length;
    set_value(p, data, length);
    return 1;
}

const char *ods_output(srv_proc *call, int number)
{
    param *p = find(call, number);
    return p ? p->data : NULL;
}

const char *ods_message(srv_proc *call, int index)
{
    return index < call->messages_sent ? call->messages[index] : NULL;
}

int ods_done(srv_proc *call)
{
    return call->done_status;
}

void ods_close(srv_proc *call)
{
    for (int i = 0; i < call->count; i++)
        free(call->params[i].data);
    for (int i = 0; i < call->messages_sent; i++)
        free(call->messages[i]);
    free(call);
}

int srv_paraminfo(srv_proc *call, int number, unsigned char *type, unsigned int *max_length,
                  unsigned int *length, unsigned char *data, int *is_null)
{
    param *p = find(call, number);
    if (!p)
        return 0;
    *type = p->type;
    *max_length = p->max_length > 0 ? p->max_length : p->length;
    *length = p->length;
    *is_null = p->data == NULL;
    if (data && p->data)
        memcpy(data, p->data, p->length);
    return 1;
}

int srv_paramsetoutput(srv_proc *call, int number, unsigned char *data, unsigned int length,
                       int is_null)
{
    param *p = find(call, number);
    if (!p)
        return 0;
    if (p->max_length <= 0 || (!is_null && length > (unsigned int)p->max_length))
        return 0;
    set_value(p, is_null ? NULL : data, length);
    return 1;
}

int srv_sendmsg(srv_proc *call, int type, int number, unsigned char severity, unsigned char state,
                char *procedure, int procedure_length, unsigned short line, char *message,
                int message_length)
{
    if (call->messages_sent == MAX_MESSAGES)
        return 0;
    if (message_length < 0)
        message_length = strlen(message);
    printf("Msg %d, Level %d, State %d\n%.*s\n", number, severity, state, message_length, message);
    fflush(stdout);
    call->messages[call->messages_sent++] = strndup(message, message_length);
    return 1;
}

int srv_senddone(srv_proc *call, unsigned short status, unsigned short command, int count)
{
    call->done_status = status;
    return 1;
}
