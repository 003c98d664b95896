/*
 * STAND-IN, not the FTDI drivers: shared state of the stand-in for the D2XX (ftd2xx) and LibFT4222
 * drivers and the PhotonPix boards behind them. See ftd2xx_stub.c.
 */
#ifndef FTDI_STUB_H
#define FTDI_STUB_H

#include <stdint.h>

#define FT_OK 0
#define FT_INVALID_HANDLE 1
#define FT_DEVICE_NOT_FOUND 2
#define FT_DEVICE_NOT_OPENED 3
#define FT_IO_ERROR 4
#define FT_INVALID_PARAMETER 6

/* Shared between the two libraries: exported by ftd2xx.dll.so, used by ft4222.dll.so. */
#define STUB_SHARED __attribute__((visibility("default")))

/* One opened interface (A..D) of a board. */
struct stub_handle;

/* Locks the shared state and checks the handle: FT_OK with the lock held, else an error and no
 * lock. A handle of a board whose file is gone gives FT_IO_ERROR. */
STUB_SHARED int stub_enter(struct stub_handle *h);
STUB_SHARED void stub_leave(void);

/* With the lock held: a decoded DAC code written through interface A, B or C; a GPIO write. */
STUB_SHARED void stub_set_dac(struct stub_handle *h, int code);
STUB_SHARED void stub_set_gpio(struct stub_handle *h, int port, int value);
/* With the lock held: a GPIO read (port 3 reads the board's alarm). */
STUB_SHARED int stub_get_gpio(struct stub_handle *h, int port);

#endif
