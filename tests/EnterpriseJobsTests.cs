/*
 * Runs Enterprise jobs end to end against the Gateway class on loopback, which xUnit creates once
 * through GatewayFixture and disposes after the last test. The assertions follow the Gateway's
 * answers: card numbers are checked by the Luhn rule, a repeated command and merchant reference
 * gets its stored result with Previous set, and an unknown command keeps code 255.
 */
using System;
using System.Threading;
using melnoLia.Gateway;
using Xunit;

namespace melnoLia.Client.Tests
{
  /// <summary>
  /// Starts the gateway stand-in at the default gateway's address in melnoLia.xml.
  /// </summary>
  public class GatewayFixture : IDisposable
  {
    private readonly Gateway.Gateway gateway = new Gateway.Gateway("http://127.0.0.1:47631/");

    public void Dispose()
    {
      gateway.Dispose();
    }
  }

  /// <summary>
  /// Each Enterprise job, run as a caller runs it, against the gateway stand-in.
  /// </summary>
  public class EnterpriseJobsTests : IClassFixture<GatewayFixture>
  {
    private const string ApplicationID = "0b5a7c2e-1f3d-4e6a-8b9c-0d1e2f3a4b5c";
    private const string CertificateID = "6c1f2a4e-8d3b-4f0a-9e57-2b9d0c4a7e11";

    private static string NewReference()
    {
      // The N format gives 32 hex digits without hyphens and a new value on each call, so the
      // Gateway has no stored result under it.
      return Guid.NewGuid().ToString("N");
    }

    [Fact]
    public void DebitWithTagsAttributesAndElements()
    {
      Enterprise enterprise = new Enterprise("Local", CertificateID);
      enterprise.authorisation(ApplicationID, "Test", "A1");
      enterprise.reset();
      string reference = NewReference();
      enterprise.debit(ApplicationID, "Live", reference);
      enterprise.setAttribute("Terminal", "T7");
      enterprise["CardNumber"] = "4111111111111111";
      enterprise.openElement("Amount");
      enterprise.setValue("12.50");
      enterprise.closeElement();
      // Amount was opened, given its value and closed as the last child, so it ends just before
      // the command element's closing tag.
      Assert.Contains("<Amount>12.50</Amount></Transaction>", enterprise.getLoggableRequest());

      Assert.Equal(ResultStatus.Successful, enterprise.execute());
      Assert.Equal(0, enterprise.ResultCode);
      Assert.Equal("Successful", enterprise.ResultDescription);
      Assert.Equal(36, enterprise.getTag("RequestID").Length);
      // Gateway.Vxml copies the request's command element with its attributes, plus any
      // MerchantReference tag, into the reply, which is why Mode, Terminal and MerchantReference
      // read back as sent.
      Assert.Equal("Live", enterprise["Mode"]);
      Assert.Equal("T7", enterprise.getAttribute("Terminal"));
      Assert.Equal(reference, enterprise.getAttribute("MerchantReference"));
      Assert.StartsWith("<V_XML><Transaction Command=\"Debit\"", enterprise.getLoggableResponse());
      Assert.Equal(ResultStatus.Successful, enterprise.fetch());
      Assert.Throws<ResultException>(() => enterprise.fetch());

      enterprise.reset();
      enterprise.credit(ApplicationID, "Test", NewReference());
      Assert.Equal(ResultStatus.Successful, enterprise.execute());
    }

    [Fact]
    public void BadCardNumberIsUnsuccessfulOrRaisedByAction()
    {
      Enterprise enterprise = new Enterprise();
      enterprise.authorisation(ApplicationID, "Test", NewReference());
      // This number fails the Luhn rule: its digits from the right sum to 31, not a multiple of
      // 10, where 4111111111111111 gives 30. The Gateway therefore returns code 14, and with no
      // action given the test expects Unsuccessful rather than an exception.
      enterprise.setTag("CardNumber", "4111111111111112");
      Assert.Equal(ResultStatus.Unsuccessful, enterprise.execute());
      Assert.Equal(ResultCodeConstants.InvalidCardNumber, enterprise.ResultCode);

      enterprise = new Enterprise(ResultExceptionAction.ResultExceptionOnUnsuccessful);
      enterprise.authorisationReversal(ApplicationID, "Test", NewReference());
      enterprise.setTag("CardNumber", "4111111111111112");
      // Under ResultExceptionOnUnsuccessful, VxmlReader raises any code but 0, so the same code
      // arrives as the exception's Code.
      Assert.Equal(ResultCodeConstants.InvalidCardNumber, Assert.Throws<ResultException>(() => enterprise.execute()).Code);
    }

    [Fact]
    public void SameMerchantReferenceGetsThePreviousResult()
    {
      string reference = NewReference();
      Enterprise enterprise = new Enterprise();
      enterprise.debit(ApplicationID, "Test", reference);
      enterprise.execute();
      Assert.False(enterprise.ResultPrevious);
      enterprise.reset();
      // The Gateway keys stored results by command name and merchant reference only, so the second
      // debit, made with VERSION set to 1.0, still gets the first result with Previous true.
      using (new Settings("//DEFAULTS/VERSION", "1.0"))
      {
        enterprise.debit(ApplicationID, "Test", reference);
        enterprise.execute();
        Assert.Equal(reference, enterprise.getAttribute("MerchantReference"));
      }
      Assert.True(enterprise.ResultPrevious);
    }

    [Fact]
    public void PingAndCardEnquiryUnderEachVersion()
    {
      Enterprise enterprise = new Enterprise();
      enterprise.ping(ApplicationID, "Test");
      Assert.Equal(ResultStatus.Successful, enterprise.execute());

      enterprise.reset();
      enterprise.enquiryPAN(ApplicationID, "Test");
      Assert.Contains("<Enquiry Command=\"PAN\"", enterprise.getLoggableRequest());
      Assert.Equal(ResultStatus.Successful, enterprise.execute());

      using (new Settings("//DEFAULTS/VERSION", "1.0"))
      {
        enterprise.reset();
        enterprise.enquiryPAN(ApplicationID, "Test");
        Assert.Contains("<Transaction Command=\"EnquiryPAN\"", enterprise.getLoggableRequest());
        Assert.Equal(ResultStatus.Successful, enterprise.execute());

        enterprise.reset();
        enterprise.prepare("Transaction", "EnquiryPAN", ApplicationID, "Test");
        Assert.Contains("<Enquiry Command=\"PAN\"", enterprise.getLoggableRequest());
        Assert.Equal(ResultStatus.Successful, enterprise.execute());
      }

      enterprise.reset();
      // Transaction/Refund is not in the Gateway's command list, so its reply keeps code 255,
      // which VxmlReader raises whatever the action.
      enterprise.prepare("Transaction", "Refund", ApplicationID, "Test");
      Assert.Equal(ResultCodeConstants.GeneralError, Assert.Throws<ResultException>(() => enterprise.execute()).Code);
    }

    [Fact]
    public void ExecuteAsyncThenFetchOrHandler()
    {
      Enterprise enterprise = new Enterprise();
      enterprise.ping(ApplicationID, "Test");
      enterprise.executeAsync();
      while (enterprise.mustWait())
        Thread.Sleep(10);
      Assert.Equal(ResultStatus.Successful, enterprise.fetch());

      enterprise.reset();
      ManualResetEvent completed = new ManualResetEvent(false);
      int code = -1;
      enterprise.OnExecuteCompleted += delegate(Enterprise sender) { code = sender.ResultCode; completed.Set(); };
      enterprise.debit(ApplicationID, "Test", NewReference());
      enterprise.executeAsync();
      // The wait is bounded at 10 seconds, so a handler that never runs fails the test instead of
      // blocking it.
      Assert.True(completed.WaitOne(10000));
      Assert.Equal(0, code);
    }

    [Fact]
    public void Track2SessionKeyIsCachedPerMode()
    {
      Enterprise enterprise = new Enterprise();
      string key = enterprise.getTrack2SessionKey("Test");
      // The Gateway returns 16 random key bytes as 32 hex digits and the first 8 bytes of their
      // HMAC as 16 hex digits, which the client is expected to join with a colon.
      Assert.Matches("^[0-9A-F]{32}:[0-9A-F]{16}$", key);
      // CurrentSettings keeps keys by gateway and mode for the life of the process, so a new
      // Enterprise is expected to get the same key, and Live a different one.
      Assert.Equal(key, new Enterprise().getTrack2SessionKey("Test"));
      Assert.NotEqual(key, enterprise.getTrack2SessionKey("Live"));
      Assert.Equal("Error obtaining Track2 Session key: Invalid mode [test]. Mode can only be 'Test' or 'Live'",
        Assert.Throws<ResultException>(() => enterprise.getTrack2SessionKey("test")).Message);
    }

    [Fact]
    public void SetXmlIsRefusedWhileNotAllowed()
    {
      Assert.Throws<NotSupportedException>(() => new Enterprise().setXml("<V_XML/>"));
    }

    [Fact]
    public void GatewayNotListeningRaisesGeneralError()
    {
      // Points the default gateway at port 9 on loopback, where the test assumes nothing listens,
      // and expects the failed request as code 255.
      using (new Settings("//GATEWAY[@Name='Local']/Address", "http://127.0.0.1:9"))
      {
        Enterprise enterprise = new Enterprise();
        enterprise.ping(ApplicationID, "Test");
        Assert.Equal(ResultCodeConstants.GeneralError, Assert.Throws<ResultException>(() => enterprise.execute()).Code);
      }
    }
  }
}
