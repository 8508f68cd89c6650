/*
 * Seeds enrolled members and dated payments through the base class helpers, runs exactly one tick
 * by calling WorkProcess directly, then reads what the push server recorded and selected database
 * columns. Days are counted back from now, so Member(id, 10) puts a member on day 10 of a 28-day
 * programme, with week two having begun three days ago. Each payment goes to a new receiver unless
 * a test reuses one, and that is how the new-people count is steered.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace pelreRex.Tests
{
    /// <summary>
    /// The programme as a tick runs it: daily reminders, the end-of-programme reward or failure,
    /// and external merchant payments. Config: 4 weeks of 4 actions, 25 a week, 2 new people.
    /// </summary>
    public class ProgrammeTests : ServiceTest
    {
        const string Failed = "You did not reach the weekly target and are out of the Ambassador Programme.";

        static string EndsOn(int day)
        {
            // A member enrolled day days ago finishes 28 - day days from now; for day 10 that is
            // 18 days ahead, formatted the way the reminder prints it.
            return DateTime.Now.AddDays(28 - day).ToString("dd/MM/yyyy");
        }

        void Payments(int sender, int firstReceiver, int count, int daysAgo, string type = "Wallet")
        {
            for (int i = 0; i < count; i++)
            {
                // Receivers run firstReceiver, firstReceiver + 1 and so on, so every payment made
                // here reaches a different person.
                Payment(sender, firstReceiver + i, daysAgo, type);
            }
        }

        void Tick()
        {
            // Calls the timer handler synchronously, so the test never waits for the timer.
            service.WorkProcess(null, EventArgs.Empty);
        }

        [Fact]
        public void ReminderCountsTheDaysAndWeighsInvitations()
        {
            Member(101, 10);
            Payment(101, 201, 2);
            Payment(101, 202, 1, "Invitation");
            Payment(101, 203, 5);
            Payment(101, 204, 9);
            Tick();
            // The expected figures trace from the four payments: the Invitation one day ago alone
            // gives yesterday 3, adding the plain payment two days ago gives this week 4, all four
            // give 6, and four distinct receivers give 4 new people.
            Assert.Equal("Yesterday 3, this week 4, so far 6 actions, 4 new people. The programme ends on " + EndsOn(10) + ". Keep it up, you are heading for 100 EUR.", Pushed(1)["101"]);
            // Only the yyMMdd prefix of the stamp is compared, so the check holds whatever the
            // hour of the tick.
            Assert.StartsWith(Stamp(0).Substring(0, 6), Column("select DateNotified from users_Ambassador")[0]);
        }

        [Fact]
        public void ReminderBandBetweenOneAndAQuarterAndOneAndAHalfOfThePace()
        {
            Sql("update Ambassador_Config set CountPerWeek = 1");
            Member(501, 5);
            Payment(501, 601, 1);
            Tick();
            Assert.Equal("Yesterday 1, this week 1, so far 1 actions, 1 new people. The programme ends on " + EndsOn(5) + ". Keep it up: 100 EUR now, a little more for 150 EUR.", Pushed(1)["501"]);
        }

        [Fact]
        public void ReminderReachesMemberWithoutLanguageSetting()
        {
            Member(101, 10);
            // Clears the language flag for every user, not only member 101.
            Sql("update User_master set isLatinText = null");
            Payment(101, 201, 1);
            Tick();
            Assert.StartsWith("Yesterday 1, this week 1, so far 1 actions", Pushed(1)["101"]);
        }

        [Fact]
        public void DayFourteenDropsOnlyWhenBothWeeksFallShort()
        {
            Member(111, 14);
            Payment(111, 211, 3);
            Member(112, 14);
            // Member 112's four payments ten days ago fill week one; member 111's single payment
            // three days ago leaves both weeks short.
            Payments(112, 220, 4, 10);
            Tick();
            Dictionary<string, string> pushed = Pushed(2);
            Assert.Equal(Failed, pushed["111"]);
            Assert.Equal("This week 0 actions, short of the target; 4 so far.", pushed["112"]);
            // The stuff calls turn the yyMMddHHmmssfff DateTreated into yyMMdd HH:mm:ss:fff for
            // datediff: dropped member 111 reads 0, treated today, while 112 keeps its date from
            // 14 days back.
            Assert.Equal(new[] { "0", "14" }, Column("select datediff(day, convert(datetime, stuff(stuff(stuff(stuff(DateTreated,7,0,' '),10,0,':'),13,0,':'),16,0,':')), getdate()) from users_Ambassador order by UserID"));
        }

        [Fact]
        public void DayTwentyOneDropsWhenTwoOfThreeWeeksFallShort()
        {
            Member(121, 21);
            Payments(121, 230, 4, 18);
            Member(122, 21);
            Payments(122, 240, 4, 18);
            // Member 122 meets week one (18 days ago) and week three (4 days ago) and misses only
            // week two; member 121 meets week one alone.
            Payments(122, 250, 4, 4);
            Tick();
            Dictionary<string, string> pushed = Pushed(2);
            Assert.Equal(Failed, pushed["121"]);
            Assert.Equal("Week done with 4 actions, 8 so far; you are heading for 100 EUR.", pushed["122"]);
        }

        [Fact]
        public void MembersNotifiedTodayAreSkipped()
        {
            // A DateNotified of today marks a member as already reminded; one from yesterday does
            // not.
            Member(131, 10, notified: Stamp(0));
            Payment(131, 231, 1);
            Member(132, 10, notified: Stamp(1));
            Payment(132, 232, 1);
            Tick();
            Assert.Equal(new[] { "132" }, Pushed(1).Keys);
        }

        [Fact]
        public void EndOfProgrammeRewardsQualifiersAndFailsTheRest()
        {
            Member(301, 28);
            for (int week = 0; week < 4; week++)
            {
                // Six payments in each of the four weeks, 27, 20, 13 and 6 days ago, to 24
                // different receivers.
                Payments(301, 1000 + 10 * week, 6, 27 - 7 * week);
            }
            Member(302, 28, gender: "Male");
            Payment(302, 2000, 3);
            Member(303, 28, "OutOfProgram");
            Tick();
            Dictionary<string, string> pushed = Pushed(3);
            Assert.Equal("Congratulations Ms., you completed the Ambassador Programme and earned 150 EUR.", pushed["301"]);
            Assert.Equal(Failed, pushed["302"]);
            Assert.Equal(Failed, pushed["303"]);
            // After the tick every status reads Active, the OutOfProgram member included.
            Assert.Equal(new[] { "Active", "Active", "Active" }, Column("select Status from users_Ambassador order by UserID"));
            // Every member's DateTreated is reset to today.
            Assert.Equal(new[] { "0", "0", "0" }, Column("select datediff(day, convert(datetime, stuff(stuff(stuff(stuff(DateTreated,7,0,' '),10,0,':'),13,0,':'),16,0,':')), getdate()) from users_Ambassador"));
        }

        [Fact]
        public void EndOfProgrammeAllowsOneWeekShortButNeedsNewPeople()
        {
            // Raises the number of new people needed at the end of the programme to 10.
            Sql("update Ambassador_Config set NewInteraction = 10");
            Member(311, 28, gender: "Male");
            for (int week = 0; week < 3; week++)
            {
                // Four actions in three of the four weeks, twelve different receivers in all.
                Payments(311, 1100 + 10 * week, 4, 27 - 7 * week);
            }
            Member(312, 28);
            for (int week = 0; week < 4; week++)
            {
                // Two invitations a week, all to receiver 1200: plenty of weighted actions, but
                // only one new person against the 10 required.
                Payments(312, 1200, 2, 27 - 7 * week, "Invitation");
            }
            Tick();
            Dictionary<string, string> pushed = Pushed(2);
            Assert.Equal("Congratulations Mr., you completed the Ambassador Programme and earned 100 EUR.", pushed["311"]);
            Assert.Equal(Failed, pushed["312"]);
        }

        [Fact]
        public void ExternalMerchantPaymentsCountOncePerBranch()
        {
            // Maps the merchant's Branch setting to the BranchName key that each payment's
            // additional info carries.
            Sql("insert into Merchant_Customizations (MerchantID, ObjectFormat, AmbassadorCustomizations) values (900, '', '{\"Branch\":\"BranchName\"}')");
            Member(401, 10);
            for (int i = 0; i < 3; i++)
            {
                // The returned TranSimID ties the additional-info row to this payment.
                long tranSimID = Payment(401, 900, 1, "MerchantExternal");
                Sql("insert into Transactions_AdditionalInfo (TranSimID, AdditionalInfo) values (@p0, '{\"BranchName\":\"Limassol\"}')", tranSimID);
            }
            Tick();
            // The three payments to one branch count as a single action, while new people still
            // reads 3.
            Assert.Equal("Yesterday 1, this week 1, so far 1 actions, 3 new people. The programme ends on " + EndsOn(10) + ". You are behind this week; keep going to earn 100 EUR.", Pushed(1)["401"]);
        }
    }
}
