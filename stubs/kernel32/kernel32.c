/*
 * Stand-in for Windows' kernel32.dll: the profile (INI file) and timer calls that the YATS trace
 * library P/Invokes, for Mono on Linux. YatsTraceListener.dll.config maps kernel32 to this
 * library. A file name with no folder is looked up in the current directory.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef struct
{
	unsigned int dwLowDateTime;
	unsigned int dwHighDateTime;
} FILETIME;

/* Seconds from 1601-01-01 to 1970-01-01. */
#define EPOCH_DIFFERENCE 11644473600LL

static char *trim(char *text)
{
	char *end;
	while (isspace((unsigned char)*text))
		text++;
	end = text + strlen(text);
	while (end > text && isspace((unsigned char)end[-1]))
		*--end = '\0';
	return text;
}

/* Copies the value of key in section into value (at most size bytes); returns 1 when found. */
static int read_profile(const char *section, const char *key, const char *fileName, char *value, size_t size)
{
	char line[4096];
	int inSection = 0;
	int found = 0;
	FILE *file;

	if (section == NULL || key == NULL || fileName == NULL)
		return 0;
	file = fopen(fileName, "r");
	if (file == NULL)
		return 0;
	while (!found && fgets(line, sizeof line, file) != NULL)
	{
		char *text = trim(line);
		char *separator;
		if (*text == '[')
		{
			char *close = strchr(text, ']');
			if (close != NULL)
				*close = '\0';
			inSection = strcasecmp(trim(text + 1), section) == 0;
		}
		else if (inSection && (separator = strchr(text, '=')) != NULL)
		{
			*separator = '\0';
			if (strcasecmp(trim(text), key) == 0)
			{
				snprintf(value, size, "%s", trim(separator + 1));
				found = 1;
			}
		}
	}
	fclose(file);
	return found;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *fileName)
{
	char value[4096];
	const char *result = def != NULL ? def : "";
	size_t length;

	if (buffer == NULL || size <= 0)
		return 0;
	if (read_profile(section, key, fileName, value, sizeof value))
		result = value;
	length = strlen(result);
	if (length > (size_t)size - 1)
		length = (size_t)size - 1;
	memcpy(buffer, result, length);
	buffer[length] = '\0';
	return (int)length;
}

unsigned int GetPrivateProfileInt(const char *section, const char *key, int def, const char *fileName)
{
	char value[4096];
	char *end;
	long number;

	if (!read_profile(section, key, fileName, value, sizeof value))
		return (unsigned int)def;
	number = strtol(value, &end, 10);
	if (end == value)
		return (unsigned int)def;
	return (unsigned int)number;
}

int QueryPerformanceFrequency(long long *frequency)
{
	*frequency = 1000000000LL;
	return 1;
}

int QueryPerformanceCounter(long long *count)
{
	struct timespec now;
	if (clock_gettime(CLOCK_MONOTONIC, &now) != 0)
		return 0;
	*count = (long long)now.tv_sec * 1000000000LL + now.tv_nsec;
	return 1;
}

int GetTickCount(void)
{
	struct timespec now;
	clock_gettime(CLOCK_MONOTONIC, &now);
	return (int)((long long)now.tv_sec * 1000LL + now.tv_nsec / 1000000);
}

void GetSystemTimeAsFileTime(FILETIME *fileTime)
{
	struct timespec now;
	unsigned long long ticks;
	clock_gettime(CLOCK_REALTIME, &now);
	ticks = ((unsigned long long)now.tv_sec + EPOCH_DIFFERENCE) * 10000000ULL + now.tv_nsec / 100;
	fileTime->dwLowDateTime = (unsigned int)ticks;
	fileTime->dwHighDateTime = (unsigned int)(ticks >> 32);
}
