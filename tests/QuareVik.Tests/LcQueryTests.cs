/*
 * Checks the service's answers to lane controller queries outside the payment flow: reconnection,
 * device info, status with device errors, work and clock commands, reinitialization and refused
 * commands. Every test first calls Start, which gives the shared service a fresh ATM stub that
 * answers the handshake with status code 9 and no open fiscal session.
 */
using Xunit;

namespace QuareVik.Tests
{
    [Collection("service")]
    public class LcQueryTests
    {
        readonly ServiceFixture f;
        public LcQueryTests(ServiceFixture f) { this.f = f; }

        const string Warning = "<DeviceState><DeviceName>APP</DeviceName><Description>Door open</Description><ErrorCode>7</ErrorCode><ErrorType>{0}</ErrorType></DeviceState>";

        [Fact]
        public void LcThatLeavesAndComesBackIsConnected()
        {
            f.Start();
            // The report is answered only while the LC counts as connected.
            Assert.Equal(-1, f.Lc.Query("GETLASTOPENINGTURNREPORT").Code);
            // ConnectLc waits for the port, opens a new link and sends GETSTATUS first, so the
            // second query runs on a link the service already counts as connected.
            f.Lc.Dispose();
            f.ConnectLc();
            Assert.Equal("Err", f.Lc.Query("GETLASTOPENINGTURNREPORT").Text);
        }

        [Fact]
        public void GetDeviceInfoDescribesTheDevice()
        {
            f.Start();
            Message m = f.Lc.Query("GETDEVICEINFO");
            Assert.Equal(0, m.Code);
            Assert.Equal("SHTRIH", m["device_manufacturer"]);
            Assert.Equal("ATM", m["device_type"]);
            Assert.Equal("1", m["mop_bank_card_supported"]);
            // The indexer gives null when no field of that name came back, so the answer carries
            // no shelf_array at all.
            Assert.Null(m["shelf_array"]);
        }

        [Fact]
        public void GetStatusReportsStateReadinessAndErrorsBySeverity()
        {
            f.Start();
            Message m = f.Lc.Query("GETSTATUS");
            Assert.Equal("102", m["state_code"]);
            Assert.Equal("7", m["payment_ready"]);
            Assert.Empty(m.All("error_array_code"));
            Assert.Empty(m.All("payment_uuid_array"));

            try
            {
                // ErrorType 32 is reported with severity 2 and ErrorType 1 below with severity 3;
                // each Signal waits for ErrorStatusChanged, so the next GETSTATUS sees the new
                // state.
                f.Atm.Send(0x5B, string.Format(Warning, 32));
                f.Lc.Signal("ErrorStatusChanged");
                m = f.Lc.Query("GETSTATUS");
                Assert.Equal(new[] { "7" }, m.All("error_array_code"));
                Assert.Equal(new[] { "2" }, m.All("error_array_severity"));
                Assert.Equal(new[] { "Door open" }, m.All("error_array_text"));

                f.Atm.Send(0x5B, string.Format(Warning, 1));
                f.Lc.Signal("ErrorStatusChanged");
                Assert.Equal(new[] { "3" }, f.Lc.Query("GETSTATUS").All("error_array_severity"));
            }
            finally
            {
                // Error code 0 clears the warning, so later tests on the shared service start
                // without it.
                f.Atm.Send(0x5B, "<DeviceState><DeviceName>APP</DeviceName><ErrorCode>0</ErrorCode><ErrorType>0</ErrorType></DeviceState>");
                f.Lc.Signal("ErrorStatusChanged");
            }
        }

        [Fact]
        public void StartWorkStopWorkAndSetDateTimeAnswerOk()
        {
            f.Start();
            Assert.Equal("Ok", f.Lc.Query("STARTWORK").Text);
            // STARTWORK moves the state code from 102, seen after Start, to 2.
            Assert.Equal("2", f.Lc.Query("GETSTATUS")["state_code"]);
            Assert.Equal(0, f.Lc.Query("STOPWORK", "reason=maintenance").Code);
            Assert.Equal(0, f.Lc.Query("SETDATETIME", "current_timestamp=2026-12-13T10:00:00Z").Code);
        }

        [Fact]
        public void StartReinitializationNeedsAValidTimestamp()
        {
            f.Start();
            // A timestamp with an offset is accepted, while text that does not parse as a datetime
            // gets code -1.
            Assert.Equal("Ok", f.Lc.Query("STARTREINITIALIZATION", "current_timestamp=2026-12-13T10:00:00+03:00").Text);
            Message m = f.Lc.Query("STARTREINITIALIZATION", "current_timestamp=yesterday");
            Assert.Equal(-1, m.Code);
            Assert.Equal("Invalid datetime.", m.Text);
        }

        [Fact]
        public void UnsupportedAndUnknownCommandsAreRefused()
        {
            f.Start();
            foreach (string command in new[] { "STARTPRINTINGXREPORT", "SETCUSTOMERINFO", "RESETRETRACTIONCOUNTER", "DISPLAYEXTERNALMESSAGE" })
            {
                Message m = f.Lc.Query(command);
                // Each listed command is refused with -2 and one fixed text; an unknown name gets
                // a different text.
                Assert.Equal(-2, m.Code);
                Assert.Equal("Функция не поддерживается", m.Text);
            }
            Assert.Equal("Неизвестная команда", f.Lc.Query("LAUNCHROCKET").Text);
        }
    }
}
