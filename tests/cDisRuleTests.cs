/*
 * Tests for rules and their conditions. They run Apply and Check on Mail's sample messages and
 * check how rules and conditions describe themselves. A rule must come back unchanged through an
 * XML profile, through the registry and through the copy constructor. The IF and Rule helpers
 * build the objects, and Assert_same_rule compares them field by field.
 */
using System.Collections.Generic;
using System.IO;
using ccXML;
using Microsoft.Win32;
using POPcon;
using Xunit;

namespace BackEnd.Tests
{
    public class cDisRuleTests
    {
        private static cDisRuleIF IF(cDisRuleIF.eIFtype IFtype, string IF_Parameter, bool Invert)
        {
            cDisRuleIF rif = new cDisRuleIF();
            rif.IFtype = IFtype;
            rif.IF_Parameter = IF_Parameter;
            rif.Invert = Invert;
            return rif;
        }

        /// <summary>
        /// Every rule built here is named "Invoices" and stops processing. The conditions are used
        /// as the DisRuleIFs array directly, so a rule with none gets an empty array.
        /// </summary>
        private static cDisRule Rule(cDisRule.eTHEN THEN, string THEN_Parameter, params cDisRuleIF[] DisRuleIFs)
        {
            cDisRule rule = new cDisRule();
            rule.Name = "Invoices";
            rule.THEN = THEN;
            rule.THEN_Parameter = THEN_Parameter;
            rule.Stop_Rule_Processing_here = true;
            rule.DisRuleIFs = DisRuleIFs;
            return rule;
        }

        /// <summary>
        /// These are shared by several tests. The copy test checks that changing a copied condition
        /// leaves Sender_Eve at "eve@", which keeps it intact for the other tests.
        /// </summary>
        private static readonly cDisRuleIF Subject_Invoice = IF(cDisRuleIF.eIFtype.eSUBJECTcontains, "INVOICE", false);
        private static readonly cDisRuleIF Sender_Eve = IF(cDisRuleIF.eIFtype.eFROMcontains, "eve@", false);

        [Fact]
        public void A_matching_rule_redirects_the_message()
        {
            QueuedEmail msg = Mail.Queue(Mail.Plain, null);
            string whatdiditdo;

            // A matching rule with Stop_Rule_Processing_here returns true, and redirect replaces
            // the recipients with its parameter.
            bool stop = Rule(cDisRule.eTHEN.eRedirectTo, "accounts@example.com", Subject_Invoice).Apply(msg, out whatdiditdo, new List<QueuedEmail> { msg });

            Assert.True(stop);
            Assert.Equal("accounts@example.com", msg.recipients);
            Assert.Equal("rule Invoices: redirected to accounts@example.com", whatdiditdo);
        }

        [Fact]
        public void A_copy_rule_queues_a_second_entry_with_its_own_file()
        {
            QueuedEmail msg = Mail.Queue(Mail.Plain, Mail.Account("example.com", ""));
            List<QueuedEmail> queue = new List<QueuedEmail> { msg };
            string whatdiditdo;

            // The copy goes to a new queue entry with its own file; the original keeps its
            // filtered recipients.
            Rule(cDisRule.eTHEN.eCopyTo, "accounts@example.com", Subject_Invoice).Apply(msg, out whatdiditdo, queue);

            Assert.Equal(2, queue.Count);
            Assert.Equal("accounts@example.com", queue[1].recipients);
            Assert.Equal("bob@example.com \\ dave@example.com \\ ", msg.recipients);
            Assert.True(File.Exists(queue[1].filename) && queue[1].filename != msg.filename);
            Assert.Equal("rule Invoices: copy sent to accounts@example.com", whatdiditdo);
        }

        [Fact]
        public void A_drop_rule_deletes_the_file()
        {
            QueuedEmail msg = Mail.Queue(Mail.Plain, null);
            string whatdiditdo;

            // Dropping marks the message done and deletes its file.
            Rule(cDisRule.eTHEN.eDrop, "", Subject_Invoice).Apply(msg, out whatdiditdo, new List<QueuedEmail> { msg });

            Assert.True(msg.done);
            Assert.False(File.Exists(msg.filename));
            Assert.Equal("rule Invoices: message dropped", whatdiditdo);
        }

        [Fact]
        public void Conditions_are_joined_by_AND_or_OR_and_can_be_inverted()
        {
            QueuedEmail msg = Mail.Queue(Mail.Plain, null);
            string whatdiditdo;

            // The rule uses its default joining here: the subject matches but the sender is ann,
            // not eve. So the rule fails and whatdiditdo stays "".
            cDisRule rule = Rule(cDisRule.eTHEN.eRedirectTo, "x@example.com", Subject_Invoice, Sender_Eve);
            Assert.False(rule.Apply(msg, out whatdiditdo, new List<QueuedEmail>()));
            Assert.Equal("", whatdiditdo);

            // With OR, the subject match alone is enough.
            rule.connected_by = cDisRule.DisRuleIFCon.eOR;
            Assert.True(rule.Apply(msg, out whatdiditdo, new List<QueuedEmail>()));

            // Inverting the sender condition makes "not from eve" true, so AND now holds.
            rule = Rule(cDisRule.eTHEN.eRedirectTo, "x@example.com", Subject_Invoice, IF(cDisRuleIF.eIFtype.eFROMcontains, "eve@", true));
            Assert.True(rule.Apply(msg, out whatdiditdo, new List<QueuedEmail>()));
        }

        [Fact]
        public void A_matching_rule_that_does_not_stop_returns_false()
        {
            QueuedEmail msg = Mail.Queue(Mail.Plain, null);
            cDisRule rule = Rule(cDisRule.eTHEN.eRedirectTo, "x@example.com", Subject_Invoice);
            rule.Stop_Rule_Processing_here = false;
            string whatdiditdo;

            // The return value means "stop", not "matched": the redirect still took place.
            Assert.False(rule.Apply(msg, out whatdiditdo, new List<QueuedEmail>()));
            Assert.Equal("x@example.com", msg.recipients);
        }

        [Fact]
        public void Each_condition_checks_its_part_of_the_message()
        {
            // The checks ignore case: "BOB@example" and "menu.PDF" still match, and
            // "multipart/mixed" is found in the Content-Type header.
            QueuedEmail msg = Mail.Queue(Mail.Multipart, Mail.Account("other.org", ""));

            Assert.True(IF(cDisRuleIF.eIFtype.eTOcontains, "BOB@example", false).Check(msg));
            Assert.True(Sender_Eve.Check(msg));
            Assert.True(IF(cDisRuleIF.eIFtype.eAttachementnamed, "menu.PDF", false).Check(msg));
            Assert.True(IF(cDisRuleIF.eIFtype.eHEADERcontains, "multipart/mixed", false).Check(msg));
            Assert.False(Subject_Invoice.Check(msg));
        }

        [Fact]
        public void A_text_condition_is_skipped_above_its_size()
        {
            QueuedEmail msg = Mail.Queue(Mail.Multipart, null);
            cDisRuleIF rif = IF(cDisRuleIF.eIFtype.eTEXTcontains, "THE MENU", false);
            rif.CheckTextIfSmaller = true;
            // With a limit of 1, the small multipart file is still searched and the phrase is
            // found.
            rif.CheckTextIfSmallerThan = 1;
            Assert.True(rif.Check(msg));

            // 1024 more bytes take the file past the limit, so the text is skipped and Check gives
            // false although the phrase is still there.
            File.AppendAllText(msg.filename, new string(' ', 1024));
            Assert.False(rif.Check(msg));
        }

        [Fact]
        public void Rules_and_conditions_describe_themselves()
        {
            // A rule without a name shows as "?".
            Assert.Equal("?", new cDisRule().ToString());
            Assert.Equal("Invoices", Rule(cDisRule.eTHEN.eDrop, "").ToString());
            Assert.Equal("subject contains \"INVOICE\"", Subject_Invoice.ToString());
            // An inverted condition is shown with "NOT " in front.
            Assert.Equal("NOT header contains \"x\"", IF(cDisRuleIF.eIFtype.eHEADERcontains, "x", true).ToString());
        }

        /// <summary>
        /// Conditions are compared in order, index by index, so a rule whose conditions come back
        /// reordered fails.
        /// </summary>
        private static void Assert_same_rule(cDisRule expected, cDisRule actual)
        {
            Assert.Equal(expected.Name, actual.Name);
            Assert.Equal(expected.connected_by, actual.connected_by);
            Assert.Equal(expected.THEN, actual.THEN);
            Assert.Equal(expected.THEN_Parameter, actual.THEN_Parameter);
            Assert.Equal(expected.Stop_Rule_Processing_here, actual.Stop_Rule_Processing_here);
            Assert.Equal(expected.DisRuleIFs.Length, actual.DisRuleIFs.Length);
            for (int i = 0; i < expected.DisRuleIFs.Length; i++)
            {
                Assert.Equal(expected.DisRuleIFs[i].IFtype, actual.DisRuleIFs[i].IFtype);
                Assert.Equal(expected.DisRuleIFs[i].IF_Parameter, actual.DisRuleIFs[i].IF_Parameter);
                Assert.Equal(expected.DisRuleIFs[i].Invert, actual.DisRuleIFs[i].Invert);
                Assert.Equal(expected.DisRuleIFs[i].CheckTextIfSmaller, actual.DisRuleIFs[i].CheckTextIfSmaller);
                Assert.Equal(expected.DisRuleIFs[i].CheckTextIfSmallerThan, actual.DisRuleIFs[i].CheckTextIfSmallerThan);
            }
        }

        /// <summary>
        /// This rule has non-ASCII text in the name and in a condition, OR joining, an inverted
        /// text condition with a size limit, and no stop, so storage must keep every one of these.
        /// </summary>
        private static cDisRule Two_condition_rule()
        {
            cDisRuleIF text = IF(cDisRuleIF.eIFtype.eTEXTcontains, "Grüße", true);
            text.CheckTextIfSmaller = true;
            text.CheckTextIfSmallerThan = 500;
            cDisRule rule = Rule(cDisRule.eTHEN.eCopyTo, "archive@example.com", Sender_Eve, text);
            rule.Name = "Rechnungen für Müller";
            rule.connected_by = cDisRule.DisRuleIFCon.eOR;
            rule.Stop_Rule_Processing_here = false;
            return rule;
        }

        [Fact]
        public void A_rule_is_kept_in_an_XML_profile()
        {
            cDisRule rule = Two_condition_rule();
            string filename = Mail.Write("", "profile.xml");
            // The empty file is deleted, because Load would throw on it; ccXML_File then starts an
            // empty profile.
            File.Delete(filename);

            // Writing and reading use separate ccXML_File objects, so the read comes from the
            // saved file.
            rule.WriteToProfile(new ccXML_File(filename), "Rule0");
            cDisRule read = new cDisRule();
            read.ReadFromProfile(new ccXML_File(filename), "Rule0");

            Assert_same_rule(rule, read);
            // The name is not stored as plain text in the XML.
            Assert.DoesNotContain("Müller", File.ReadAllText(filename));

            // A default rule must be writable too; the test fails only if this throws.
            new cDisRule().WriteToProfile(new ccXML_File(filename), "Rule1");
        }

        [Fact]
        public void A_rule_is_read_from_the_registry()
        {
            cDisRule rule = Two_condition_rule();
            // The flag false means a missing key is not an error, so every run starts from a clean
            // key.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\POPcon_Tests", false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\POPcon_Tests\Rule"))
            {
                // This is the registry layout cDisRule(key) reads: the name in UTF-7, enums and
                // bools as DWORDs, and each condition in a subkey numbered from 1.
                key.SetValue("Name", RegUtils.UnicodeToUTF7(rule.Name));
                key.SetValue("connected_by", (int)rule.connected_by);
                key.SetValue("THEN", (int)rule.THEN);
                key.SetValue("THEN_Parameter", rule.THEN_Parameter);
                key.SetValue("Stop_Rule_Processing_here", 0);
                key.SetValue("nRuleIFs", 2);
                for (int i = 0; i < 2; i++)
                {
                    using (RegistryKey child = key.CreateSubKey((i + 1).ToString()))
                    {
                        child.SetValue("IFtype", (int)rule.DisRuleIFs[i].IFtype);
                        child.SetValue("IF_Parameter", rule.DisRuleIFs[i].IF_Parameter);
                        child.SetValue("Invert", rule.DisRuleIFs[i].Invert ? 1 : 0);
                        child.SetValue("CheckTextIfSmaller", rule.DisRuleIFs[i].CheckTextIfSmaller ? 1 : 0);
                        child.SetValue("CheckTextIfSmallerThan", rule.DisRuleIFs[i].CheckTextIfSmallerThan);
                    }
                }

                Assert_same_rule(rule, new cDisRule(key));
            }
        }

        [Fact]
        public void A_copied_rule_keeps_every_field_and_its_own_conditions()
        {
            cDisRule rule = Two_condition_rule();
            // This is set to true so the copy is checked with a value different from the false in
            // Two_condition_rule.
            rule.Stop_Rule_Processing_here = true;

            cDisRule copy = new cDisRule(rule);
            Assert_same_rule(rule, copy);

            // Changing the copy's condition must leave the original's alone, so the copy holds its
            // own condition objects.
            copy.DisRuleIFs[0].IF_Parameter = "changed";
            Assert.Equal("eve@", rule.DisRuleIFs[0].IF_Parameter);

            // Copying a default rule gives an empty condition array, not null.
            Assert.Empty(new cDisRule(new cDisRule()).DisRuleIFs);
        }
    }
}
