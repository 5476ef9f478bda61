/* Stand-in for the CAN-4-USB/FX adapter's library ZCAN4USBFX.DLL: one adapter on a loopback bus.
   A sent frame is queued and read back as a received one, in the record layout CanUsb reads:
   length in the low nibble of byte 1, id at bytes 3 to 6 most significant first, data from byte 7.
   It takes the bit rates that CANZanthic.BaudRates lists, and refuses any other. */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

#define RECORD_SIZE 20
#define QUEUE_SIZE 1024

static unsigned char queue[QUEUE_SIZE][RECORD_SIZE];
static int head, count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

int NewInterface(uint8_t interfaceNum) { return 1; }

int16_t ResetInterface(uint8_t interfaceNum, uint8_t deviceNum)
{
    pthread_mutex_lock(&lock);
    head = count = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

int16_t SetCANBaud(uint8_t interfaceNum, uint8_t deviceNum, uint32_t baud)
{
    static const uint32_t rates[] = { 10, 20, 50, 100, 125, 250, 500, 800, 1000 };
    for (size_t i = 0; i < sizeof rates / sizeof rates[0]; i++) if (rates[i] == baud) return 1;
    return -3;
}

int16_t SetFilters(uint8_t interfaceNum, uint8_t deviceNum, uint8_t filterNum, int filterVal) { return 1; }

int16_t SendCANMess(uint8_t interfaceNum, uint8_t deviceNum, uint32_t id, uint8_t controlByte1, uint8_t controlByte2, uint8_t *data)
{
    int length = controlByte2 & 0x0F;
    if (length > 8) return -3;
    pthread_mutex_lock(&lock);
    if (count == QUEUE_SIZE) { pthread_mutex_unlock(&lock); return -6; }
    unsigned char *record = queue[(head + count) % QUEUE_SIZE];
    memset(record, 0, RECORD_SIZE);
    record[1] = (unsigned char)length;
    record[3] = id >> 24; record[4] = id >> 16; record[5] = id >> 8; record[6] = id;
    memcpy(record + 7, data, length);
    count++;
    pthread_mutex_unlock(&lock);
    return 1;
}

int16_t GetNumCANMess(uint8_t interfaceNum, uint8_t deviceNum)
{
    pthread_mutex_lock(&lock);
    int n = count;
    pthread_mutex_unlock(&lock);
    return (int16_t)n;
}

int16_t GetCANMess(uint8_t interfaceNum, uint8_t deviceNum, uint8_t *data)
{
    pthread_mutex_lock(&lock);
    if (count == 0) { pthread_mutex_unlock(&lock); return 0; }
    memcpy(data, queue[head], RECORD_SIZE);
    head = (head + 1) % QUEUE_SIZE;
    count--;
    pthread_mutex_unlock(&lock);
    return 1;
}
