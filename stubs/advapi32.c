/*
 * Stand-in for the Windows logon calls of advapi32.dll, built as libadvapi32.so: LogonUser succeeds
 * for a user that exists on this machine and gives its uid as the token (Mono's WindowsIdentity
 * takes a token as a Unix uid); DuplicateToken copies the token. No password is checked.
 */
#include <pwd.h>
#include <stddef.h>
#include <stdint.h>

int LogonUser(const char *user, const char *domain, const char *password, int logonType, int provider, intptr_t *token) {
  struct passwd *entry = getpwnam(user);
  if( entry == NULL ) return 0;
  *token = (intptr_t)entry->pw_uid;
  return 1;
}

int DuplicateToken(intptr_t token, int impersonationLevel, intptr_t *newToken) {
  *newToken = token;
  return 1;
}
