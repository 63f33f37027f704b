/*
 * Runs the EMV, key and table commands from the demo window over TCP and checks that what each set
 * command writes is read back by the matching get command. Transaction tests start a smart card
 * request with an amount, check the online data it logs, and complete it with the acquirer
 * response. The XML tag update is driven through reflection: Update parses a file with the
 * command's nested TAGconfig.FromReader and passes the result to its private UpdateConfig, in
 * place of the file the user would pick. The constructor opens the link before each test.
 */
using System;
using System.IO;
using System.Reflection;
using MTPPSCRACS_Demo;
using Xunit;

namespace Tests
{
    /// <summary>The EMV, key and table commands, run from the demo window over TCP/IP against the reader stand-in.</summary>
    [Collection("reader")]
    public class EmvCommandTests
    {
        readonly ReaderFixture fixture;

        public EmvCommandTests(ReaderFixture fixture)
        {
            this.fixture = fixture;
            // Each test opens a fresh TCP link, undoing any close left by an earlier test in the
            // collection.
            fixture.Open(tcp: true);
        }

        [Fact]
        public void TagsReadBackAfterTheyAreSet()
        {
            Assert.Contains("onEMVTagsComplete : status=0", fixture.Run("setEMVReaderTag"));
            Assert.Contains("5F2A0208405F1601029F1A020840", fixture.Run("getEMVReaderTag"));

            Assert.Contains("onEMVTagsComplete : status=0", fixture.Run("setEMVApplicationTag"));
            Assert.Contains("tags=8407A0000000031010", fixture.Run("getEMVApplicationTag"));

            // the sync set writes 9F09 0001 over the application tags; the sync get reads it back
            string set = fixture.Run("setEMVApplicationTagSync");
            // The sync set must report success, and no opStatus 1 may appear anywhere in its log.
            Assert.Contains("retCode = 0, opStatus = 0", set);
            Assert.DoesNotContain("opStatus = 1", set);
            string get = fixture.Run("getEMVApplicationTagSync");
            Assert.Contains("OpStatus=0, data=8407A0000000031010", get);
            Assert.Contains("9F09020001", get);
        }

        [Fact]
        public void UpdateEmvTagsFromXmlSendsEachTagOfTheFileAndNothingOfAMalformedOne()
        {
            string xml = "<TAGconfig PaymentBrandGroupID=\"0\"><ReaderTags><ReaderTag><Tag>9F35</Tag><TagLen>01</TagLen><TagValue>22</TagValue></ReaderTag></ReaderTags>"
                + "<Slots><SlotApplTag><SlotNum>3</SlotNum><ApplTags><ApplTag><Tag>9F09</Tag><TagLen>02</TagLen><TagValue>00 8C</TagValue></ApplTag></ApplTags></SlotApplTag></Slots></TAGconfig>";
            // The command object is created on the window thread and reused for both updates
            // below.
            TEST_MTPPSCRA command = fixture.OnWindow(() => fixture.Demo.prepare("updateEMVTagsFromXML"));
            string log = Update(command, xml);
            Assert.Contains("Update reader Tags Tag:9F350122 completed.", log);
            // The space inside the tag value "00 8C" is dropped, so slot 3 receives 9F0902008C.
            Assert.Contains("Update App Tags slot 3 Tag:9F0902008C completed.", log);
            Assert.Contains("9F350122", fixture.Run("getEMVReaderTag"));

            // a malformed file is reported before anything of it is sent
            Exception error = Assert.Throws<TargetInvocationException>(() => Update(command, "<TAGconfig><ReaderTags><ReaderTag>"));
            Assert.StartsWith("Error while reading XML file", error.InnerException.Message);
        }

        /// <summary>What the command logs for the file, as its execute does once the user picked it.</summary>
        string Update(TEST_MTPPSCRA command, string xml)
        {
            // Clears the log first so the returned text holds only this update's lines.
            fixture.OnWindow(() => { fixture.Demo.txtLog.Clear(); return 0; });
            Type type = command.GetType();
            // FromReader is static, so it is invoked with a null target, on this thread and not
            // the window's.
            object config = type.GetNestedType("TAGconfig").GetMethod("FromReader").Invoke(null, new object[] { new StringReader(xml) });
            // UpdateConfig is a private instance method, hence the non-public binding flags.
            type.GetMethod("UpdateConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(command, new[] { config });
            return fixture.OnWindow(() => fixture.Demo.txtLog.Text);
        }

        [Fact]
        public void SmartCardTransactionGoesOnlineAndTheAcquirerResponseCompletesIt()
        {
            string started = fixture.Start("requestSmartCard", c => c.AMOUNT = "12.34");
            Assert.Contains("onCardHolderStateChanged : state=1", started);
            // The amount 12.34 appears as the six bytes 000000001234 after 9F0206.
            Assert.Contains("onEMVDataComplete : status=0, data=9F0206000000001234", started);
            Assert.Contains("5A084761739001010010", started);
            Assert.Contains("9F270180", started);

            string completed = fixture.Run("sendAcquirerResponse");
            Assert.Contains("onEMVTransactionComplete : status=0, data=9F0206000000001234", completed);
            Assert.Contains("8A0230309F270140", completed);
            Assert.Equal("Approved", fixture.Reader.Device.Screen);

            // nothing left to complete
            Assert.Contains("sendAcquirerResponse done: retCode=0, opStatus=129", fixture.Run("sendAcquirerResponse"));
        }

        [Fact]
        public void PrepareL1SessionReachesThePowerUp()
        {
            // WAIT_TIME is set to 1 before the command starts, so the log holds what arrived
            // within that wait.
            string log = fixture.Start("prepareL1Session", c => c.WAIT_TIME = 1);
            Assert.Contains("requestConfirmSession): retCode=0", log);
            Assert.Contains("onPowerUpICC : status=0, ATR=3B6800000073C84013009000", log);
        }

        [Fact]
        public void CaPublicKeyAndBinTableReadBackAfterTheyAreSet()
        {
            Assert.Contains("setCAPublicKey (ERASE ALL): retCode = 0", fixture.Run("setCAPublicKey"));
            Assert.Contains("onGetCAPublicKey : status=0, key=0300B1A0000000048101019003010001896D", fixture.Run("getCAPublicKey"));

            string set = fixture.Run("setBINTableData");
            // The log is the failure message, so a wrong status shows everything the command
            // printed.
            Assert.True(set.Contains("setBINTableData: opStatus=0"), set);
            Assert.Contains("data=DFDF6106333038363136DFDF6206363033363238", fixture.Run("getBINTableData"));
        }
    }
}
