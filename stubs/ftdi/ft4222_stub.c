/*
 * STAND-IN, not LibFT4222: exports the FT4222 functions that Dravario.FTDI calls, on the boards
 * of the ftd2xx stand-in (ftd2xx_stub.c), whose state it shares. SPI writes are decoded as the
 * LTC2640 DAC words PhotonPix sends (command 0x3, 12-bit code); GPIO writes are kept.
 */
#include "ftdi_stub.h"

#include <string.h>

#define EXPORT __attribute__((visibility("default")))

/* Calls that only need a live handle. */
static uint32_t accept(struct stub_handle *h)
{
	uint32_t status = stub_enter(h);
	if (status == FT_OK)
		stub_leave();
	return status;
}

EXPORT uint32_t FT4222_UnInitialize(struct stub_handle *h) { return accept(h); }
EXPORT uint32_t FT4222_SetSuspendOut(struct stub_handle *h, int value) { (void)value; return accept(h); }
EXPORT uint32_t FT4222_SetWakeUpInterrupt(struct stub_handle *h, int value) { (void)value; return accept(h); }
EXPORT uint32_t FT4222_SPIMaster_SetCS(struct stub_handle *h, int cs) { (void)cs; return accept(h); }
EXPORT uint32_t FT4222_GPIO_Init(struct stub_handle *h, const int *dir) { (void)dir; return accept(h); }

EXPORT uint32_t FT4222_SPIMaster_Init(struct stub_handle *h, int io_line, int clock, int cpol, int cpha, unsigned char sso)
{
	(void)io_line; (void)clock; (void)cpol; (void)cpha; (void)sso;
	return accept(h);
}

EXPORT uint32_t FT4222_SPIMaster_SingleReadWrite(struct stub_handle *h, unsigned char *read_buffer,
	const unsigned char *write_buffer, uint16_t size, uint16_t *transferred, uint32_t is_end)
{
	(void)is_end;
	uint32_t status = stub_enter(h);
	if (status != FT_OK)
		return status;
	memset(read_buffer, 0, size);
	if (size == 3 && (write_buffer[0] >> 4) == 0x3)
		stub_set_dac(h, (write_buffer[1] << 4) | (write_buffer[2] >> 4));
	*transferred = size;
	stub_leave();
	return FT_OK;
}

EXPORT uint32_t FT4222_GPIO_Write(struct stub_handle *h, int port, int value)
{
	uint32_t status = stub_enter(h);
	if (status != FT_OK)
		return status;
	stub_set_gpio(h, port, value != 0);
	stub_leave();
	return FT_OK;
}

EXPORT uint32_t FT4222_GPIO_Read(struct stub_handle *h, int port, int *value)
{
	uint32_t status = stub_enter(h);
	if (status != FT_OK)
		return status;
	*value = stub_get_gpio(h, port);
	stub_leave();
	return FT_OK;
}
