/*
 * Stand-in for the SICL instrument I/O library (sicl32.dll), built as libsicl32.so: only the calls
 * that Sicl makes. iopen("lan[host]:inst0") opens TCP to that host on the port that the
 * environment setting SICL_LAN_PORT names (5025 when unset); iwrite with END adds the '\n';
 * iread stops at '\n' or the count and returns the timeout error 15 when nothing comes in time;
 * iclear drops pending input.
 */
#include <errno.h>
#include <netdb.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <unistd.h>

#define MAX_HANDLES 64
#define I_ERR_BADID 1
#define I_ERR_IO 12
#define I_ERR_TIMEOUT 15
#define I_TERM_MAXCNT 1
#define I_TERM_CHR 2

static int sSocket[MAX_HANDLES];
static int64_t sTimeout[MAX_HANDLES];
static char sPending[MAX_HANDLES][4096];
static int sPendingStart[MAX_HANDLES], sPendingEnd[MAX_HANDLES];
static int sErrno;

static int mError(int error) {
  sErrno = error;
  return error;
}

static int mValid(int inst) {
  return inst > 0 && inst < MAX_HANDLES && sSocket[inst] > 0;
}

short iopen(const char *addr) {
  char host[256];
  const char *port = getenv("SICL_LAN_PORT");
  struct addrinfo hints = { 0 }, *found, *each;
  int fd = -1, inst;
  if( sscanf(addr, "lan[%255[^]]]", host) != 1 ) return 0;
  hints.ai_socktype = SOCK_STREAM;
  if( getaddrinfo(host, port ? port : "5025", &hints, &found) != 0 ) return 0;
  for( each = found; each != NULL && fd < 0; each = each->ai_next ) {
    fd = socket(each->ai_family, each->ai_socktype, each->ai_protocol);
    if( fd >= 0 && connect(fd, each->ai_addr, each->ai_addrlen) != 0 ) {
      close(fd);
      fd = -1;
    }
  }
  freeaddrinfo(found);
  if( fd < 0 ) return 0;
  for( inst = 1; inst < MAX_HANDLES; inst++ ) {
    if( sSocket[inst] <= 0 ) {
      sSocket[inst] = fd;
      sTimeout[inst] = 0;
      sPendingStart[inst] = sPendingEnd[inst] = 0;
      return (short)inst;
    }
  }
  close(fd);
  return 0;
}

int iclose(int inst) {
  if( !mValid(inst) ) return mError(I_ERR_BADID);
  close(sSocket[inst]);
  sSocket[inst] = 0;
  return 0;
}

int iwrite(short inst, const char *buffer, int length, short endi, int *actual) {
  int sent = 0, count;
  if( !mValid(inst) ) return mError(I_ERR_BADID);
  while( sent < length ) {
    count = send(sSocket[inst], buffer + sent, length - sent, MSG_NOSIGNAL);
    if( count <= 0 ) return mError(I_ERR_IO);
    sent += count;
  }
  if( endi && send(sSocket[inst], "\n", 1, MSG_NOSIGNAL) != 1 ) return mError(I_ERR_IO);
  if( actual ) *actual = sent;
  return 0;
}

short iread(short inst, char *buffer, int size, short *reason, int *actual) {
  int count = 0, received, ready;
  struct pollfd waiting;
  if( reason ) *reason = 0;
  if( actual ) *actual = 0;
  if( !mValid(inst) ) return (short)mError(I_ERR_BADID);
  while( count < size ) {
    if( sPendingStart[inst] == sPendingEnd[inst] ) {
      waiting.fd = sSocket[inst];
      waiting.events = POLLIN;
      do {
        ready = poll(&waiting, 1, sTimeout[inst] > 0 ? (int)sTimeout[inst] : -1);
      } while( ready < 0 && errno == EINTR );
      if( ready <= 0 ) return (short)mError(I_ERR_TIMEOUT);
      do {
        received = recv(sSocket[inst], sPending[inst], sizeof(sPending[inst]), 0);
      } while( received < 0 && errno == EINTR );
      if( received <= 0 ) return (short)mError(I_ERR_IO);
      sPendingStart[inst] = 0;
      sPendingEnd[inst] = received;
    }
    buffer[count] = sPending[inst][sPendingStart[inst]++];
    if( actual ) *actual = count + 1;
    if( buffer[count++] == '\n' ) {
      if( reason ) *reason = I_TERM_CHR;
      return 0;
    }
  }
  if( reason ) *reason = I_TERM_MAXCNT;
  return 0;
}

int iclear(int inst) {
  char drop[4096];
  if( !mValid(inst) ) return mError(I_ERR_BADID);
  sPendingStart[inst] = sPendingEnd[inst] = 0;
  while( recv(sSocket[inst], drop, sizeof(drop), MSG_DONTWAIT) > 0 ) {
  }
  return 0;
}

int itimeout(int inst, int64_t milliseconds) {
  if( !mValid(inst) ) return mError(I_ERR_BADID);
  sTimeout[inst] = milliseconds;
  return 0;
}

int64_t igettimeout(int inst, int64_t *milliseconds) {
  if( !mValid(inst) ) return mError(I_ERR_BADID);
  *milliseconds = sTimeout[inst];
  return 0;
}

/* A LAN connection has no timeout of its own here: the handle's I/O timeout governs. */
int ilantimeout(int inst, int64_t milliseconds) {
  return mValid(inst) ? 0 : mError(I_ERR_BADID);
}

/* A TCP link has no remote/local state to give back. */
int ilocal(int inst) {
  return mValid(inst) ? 0 : mError(I_ERR_BADID);
}

int igeterrno(void) {
  return sErrno;
}

/* The text is the library's own, not the caller's to free. */
const char *igeterrstr(int error) {
  return error == I_ERR_BADID ? "Invalid INST" : error == I_ERR_IO ? "Generic I/O error"
    : error == I_ERR_TIMEOUT ? "Timeout occurred" : "Unknown error";
}
