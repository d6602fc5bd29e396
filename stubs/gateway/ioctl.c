/* Stand-in support for the gateway stand-in, not part of the programs: a pty has no modem lines, so the
   modem-line ioctls that Mono's SerialPort makes on it succeed here, with no line reported set. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
int ioctl(int fd,unsigned long request,...){
 va_list a;va_start(a,request);void *arg=va_arg(a,void*);va_end(a);
 static int(*real)(int,unsigned long,void*);if(!real)real=(int(*)(int,unsigned long,void*))dlsym(RTLD_NEXT,"ioctl");
 int r=real(fd,request,arg);
 if(r<0&&(request==TIOCMGET||request==TIOCMSET||request==TIOCMBIS||request==TIOCMBIC)){if(request==TIOCMGET)*(int*)arg=0;return 0;}
 return r;
}
