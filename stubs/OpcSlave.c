/*
 * Stand-in for the native OPC servers DaSlave.dll and UaSlave.dll, which can't be had here. The
 * build compiles it twice, with NAME set to each, into libDaSlave.so and libUaSlave.so. It serves
 * no OPC client, so it never calls back: start prints the config it is given, update prints the
 * records.
 */
#include <stdio.h>

/* The arrays arrive with no length and no ending zero: stop after the outer JSON object or array. */
static int json_length(const char *s)
{
	int i, depth = 0, quoted = 0;
	for (i = 0; s[i]; i++) {
		if (quoted) {
			if (s[i] == '\\')
				i++;
			else if (s[i] == '"')
				quoted = 0;
		} else if (s[i] == '"') {
			quoted = 1;
		} else if (s[i] == '{' || s[i] == '[') {
			depth++;
		} else if ((s[i] == '}' || s[i] == ']') && --depth == 0) {
			return i + 1;
		}
	}
	return i;
}

void start(const char *config, void *cb)
{
	printf("%s started: %.*s\n", NAME, json_length(config), config);
	fflush(stdout);
}

void update(const char *records)
{
	printf("%s update: %.*s\n", NAME, json_length(records), records);
	fflush(stdout);
}
