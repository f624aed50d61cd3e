/*
 * Checks client rules that hold without a gateway. It covers how VxmlReader turns a reply into a
 * status and code and when it raises, and the order in which Enterprise allows its calls. It also
 * checks application ID, mode and certificate ID, and how the request text changes with the V_XML
 * version in the settings file.
 */
using System;
using melnoLia.Client.Internal;
using Xunit;

namespace melnoLia.Client.Tests
{
  /// <summary>
  /// The rules that every job rests on and that need no gateway.
  /// </summary>
  public class RulesTests
  {
    private const string ApplicationID = "0b5a7c2e-1f3d-4e6a-8b9c-0d1e2f3a4b5c";

    /// <summary>
    /// Builds a one-transaction reply whose Result carries the given code, Source "Gateway" and
    /// Previous "true", so the reader tests vary only the code.
    /// </summary>
    private static string Reply(int code)
    {
      return "<V_XML><Transaction Command=\"Debit\" RequestID=\"r1\"><Result Code=\"" + code
        + "\" Source=\"Gateway\" Description=\"d\" Previous=\"true\" /></Transaction></V_XML>";
    }

    [Fact]
    public void ReplyCodeGivesStatusAndRaisesByAction()
    {
      // An empty reply reads as Successful even under ResultExceptionOnUnsuccessful.
      VxmlReader saved = new VxmlReader("", ResultExceptionAction.ResultExceptionOnUnsuccessful);
      Assert.Equal(ResultStatus.Successful, saved.ResultStatus);

      // Under ResultExceptionOnGeneralError, code 14 is only reported as Unsuccessful, with the
      // Result attributes and the Transaction's RequestID read back.
      VxmlReader declined = new VxmlReader(Reply(14), ResultExceptionAction.ResultExceptionOnGeneralError);
      Assert.Equal(ResultStatus.Unsuccessful, declined.ResultStatus);
      Assert.Equal(14, declined.ResultCode);
      Assert.Equal("Gateway", declined.ResultSource);
      Assert.True(declined.ResultPrevious);
      Assert.Equal("r1", declined.GetAttribute("RequestID"));

      // The same reply under ResultExceptionOnUnsuccessful throws, and the exception carries the
      // code, source and Previous flag.
      ResultException raised = Assert.Throws<ResultException>(() => new VxmlReader(Reply(14), ResultExceptionAction.ResultExceptionOnUnsuccessful));
      Assert.Equal(14, raised.Code);
      Assert.Equal("Gateway", raised.Source);
      Assert.True(raised.Previous);

      // Code 255 throws even under ResultExceptionOnGeneralError, and so does text that is not a
      // V_XML reply, which gets that same code; a reader built from code 1 and a description does
      // not throw.
      Assert.Equal(255, Assert.Throws<ResultException>(() => new VxmlReader(Reply(255), ResultExceptionAction.ResultExceptionOnGeneralError)).Code);
      Assert.Equal(1, new VxmlReader(1, "Timeout", ResultExceptionAction.ResultExceptionOnGeneralError).ResultCode);
      Assert.Equal(255, Assert.Throws<ResultException>(() => new VxmlReader("<html/>", ResultExceptionAction.ResultExceptionOnGeneralError)).Code);
    }

    [Fact]
    public void EnterpriseKeepsItsStateOrder()
    {
      // A fresh Enterprise with no command set cannot execute.
      Assert.Equal("setCertificate() must be called before this method is allowed",
        Assert.Throws<ResultException>(() => new Enterprise().execute()).Message);

      Enterprise enterprise = new Enterprise("", "6c1f2a4e-8d3b-4f0a-9e57-2b9d0c4a7e11");
      enterprise.ping(ApplicationID, "Test");
      Assert.Equal("execute() or executeAsync() must be called before this method is allowed",
        Assert.Throws<ResultException>(() => enterprise.getTag("RequestID")).Message);
      // Assigning the ID again in upper case does not throw, while a different ID then does.
      enterprise.CertificateID = "6C1F2A4E-8D3B-4F0A-9E57-2B9D0C4A7E11";
      Assert.Equal("The CertificateID can only be set once, and cannot be changed thereafter",
        Assert.Throws<ResultException>(() => enterprise.CertificateID = ApplicationID).Message);
    }

    [Fact]
    public void BadApplicationIDModeOrCertificateIDIsRefused()
    {
      Enterprise enterprise = new Enterprise();
      Assert.Contains("Invalid ApplicationID", Assert.Throws<ResultException>(() => enterprise.debit("not-a-guid", "Test", "M1")).Message);
      // Mode is compared with its case, so "test" is refused.
      Assert.Contains("Mode can only be 'Test' or 'Live'", Assert.Throws<ResultException>(() => enterprise.debit(ApplicationID, "test", "M1")).Message);
      // The certificate ID is checked already in the constructor, before any command.
      Assert.Contains("Invalid CertificateID", Assert.Throws<ResultException>(() => new Enterprise("", Guid.Empty.ToString())).Message);
    }

    [Fact]
    public void RequestFollowsTheVXmlVersion()
    {
      Enterprise enterprise = new Enterprise();
      enterprise.debit(ApplicationID, "Test", "M1");
      enterprise.setTag("CardZipCode", "8001");
      enterprise.setAttribute("Currency", "ZAR");
      // Under the default Version 2.0, MerchantReference and the tag are written as elements, the
      // tag spelled CardZIPCode, and Currency is left out.
      string request = enterprise.getLoggableRequest();
      Assert.Contains("<V_XML Version=\"2.0\" CertificateID=\"6c1f2a4e-8d3b-4f0a-9e57-2b9d0c4a7e11\">"
        + "<Transaction Command=\"Debit\" ApplicationID=\"" + ApplicationID + "\" Mode=\"Test\" RequestID=\"", request);
      Assert.Contains("<MerchantReference>M1</MerchantReference><CardZIPCode>8001</CardZIPCode></Transaction></V_XML>", request);
      Assert.DoesNotContain("Currency", request);
      // Once the request has been built, setting Currency throws, though the same call passed
      // before it.
      Assert.Throws<ResultException>(() => enterprise.setAttribute("Currency", "USD"));

      // With VERSION at 1.0, MerchantReference and Currency become attributes of Transaction and
      // the tag keeps the spelling it was set with; disposing puts VERSION back.
      using (new Settings("//DEFAULTS/VERSION", "1.0"))
      {
        enterprise = new Enterprise();
        enterprise.debit(ApplicationID, "Test", "M1");
        enterprise.setTag("CardZipCode", "8001");
        enterprise.setAttribute("Currency", "USD");
        request = enterprise.getLoggableRequest();
        Assert.Contains("<V_XML Version=\"1.0\"", request);
        Assert.Contains(" MerchantReference=\"M1\" Currency=\"USD\"><CardZipCode>8001</CardZipCode></Transaction>", request);
      }
    }
  }
}
