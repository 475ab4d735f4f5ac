using System;
using System.Collections.Generic;
using System.Xml;
using Xunit;

namespace cyredex.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, grouped by part.
    /// </summary>
    [Collection("server")]
    public class RuleTests
    {
        [Fact]
        public void TransRules()
        {
            Assert.True(Trans.needsApproval(Trans.CREDIT_FORCE));
            Assert.True(Trans.needsApproval(Trans.GIFT_VOID_REDEEM));
            Assert.False(Trans.needsApproval(Trans.CREDIT_SALE));
            Assert.False(Trans.needsApproval(null));

            Assert.True(Trans.isGift(Trans.GIFT_BALANCE));
            Assert.True(Trans.isGift(Trans.VOID, "G123"));
            Assert.False(Trans.isGift(Trans.VOID, "123"));
            Assert.False(Trans.isGift(Trans.VOID));

            Assert.True(Trans.noTimeout(Trans.SETUP));
            Assert.False(Trans.noTimeout(Trans.CREDIT_SALE));
            Assert.False(Trans.noTimeout(""));

            Assert.Equal("Credit Sale", Trans.getTransCaption(Trans.CREDIT_SALE));
            Assert.Equal("Unknown", Trans.getTransCaption("Unknown"));
            Assert.Null(Trans.getTransCaption(null));
        }

        [Fact]
        public void TransFieldsSendAccountDataOnlyWithEncryptedSwipeOrAGiftType()
        {
            var ei = new EasyIntegrator();
            Func<string, bool> sendsAccount = trans =>
            {
                var doc = new XmlDocument();
                doc.LoadXml("<Document/>");
                ei.transFields.AccountData = "4111111111111111";
                return ei.transFields.setFields(doc, trans).HasAttribute("AccountData");
            };
            Assert.False(sendsAccount(Trans.CREDIT_SALE));
            Assert.True(sendsAccount(Trans.GIFT_REDEEM));
            ei.configFields.EncryptedSwipe = true;
            Assert.True(sendsAccount(Trans.CREDIT_SALE));
        }

        [Fact]
        public void BlankAndNonXmlRepliesEndAsAFailedResult()
        {
            var ei = new EasyIntegrator();
            ei.resultsFields.ResultStatus = true;
            ei.populateResultsFields("", true);
            Assert.False(ei.resultsFields.ResultStatus);
            Assert.StartsWith("No Reply", ei.resultsFields.ResultMessage);

            ei.populateResultsFields("Server busy", true);
            Assert.False(ei.resultsFields.ResultStatus);
            Assert.Equal("Server busy", ei.resultsFields.ResultMessage);
        }

        [Fact]
        public void ResultMessageFlattensNewLines()
        {
            var ei = new EasyIntegrator();
            ei.resultsFields.ResultMessage = "Declined" + Environment.NewLine + "Call bank";
            Assert.Equal("Declined - Call bank", ei.resultsFields.ResultMessage);
        }

        [Fact]
        public void EiPortFallsBackBelow500()
        {
            var ei = new EasyIntegrator();
            var doc = new XmlDocument();
            doc.LoadXml("<Params EiPort=\"80\" />");
            ei.communicationFields.setFields(doc.DocumentElement);
            Assert.Equal(CommunicationFields.EI_PORT, ei.communicationFields.EiPort);
            doc.DocumentElement.SetAttribute("EiPort", "8100");
            ei.communicationFields.setFields(doc.DocumentElement);
            Assert.Equal(8100, ei.communicationFields.EiPort);
        }

        [Fact]
        public void LogMasksDigitsAndAttributeValues()
        {
            Assert.Equal("card ************1111", Log.maskDigits("card 4111111111111111"));
            Assert.Equal("order 123456", Log.maskDigits("order 123456"));

            string masked = Log.maskTransmission("<Document Account=\"ab12\" Command=\"Sale\" />", new List<string> { "Command" });
            Assert.Equal("<Document Account=\"ZZ99\" Command=\"Sale\" />", masked);
        }

        [Fact]
        public void CustomAssemblySerializesAndDeserializes()
        {
            var assembly = new cipupdater.NetAssembly(typeof(EasyIntegrator).Assembly);
            var copy = cipupdater.CustomAssembly.Deserialize(assembly.Serialize());

            Assert.IsType<cipupdater.AssCyredex>(copy);
            Assert.True(copy.IsEqual(assembly));
            Assert.Null(cipupdater.CustomAssembly.Deserialize("<Assembly><name>cyredex</name></Assembly>"));
        }
    }
}
