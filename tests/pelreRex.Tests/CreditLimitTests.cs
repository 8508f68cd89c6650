/*
 * Checks that Functions.CheckCreditLimits weighs a wallet's weekly and monthly caps only against
 * the credits that fall inside each cap's own window, returning a limit message or an empty
 * string.
 */
using System;
using System.Collections.Generic;
using pelreRex.Models;
using Xunit;

namespace pelreRex.Tests
{
    /// <summary>
    /// Functions.CheckCreditLimits: each limit against the credits of its own window.
    /// </summary>
    public class CreditLimitTests : ServiceTest
    {
        static Transaction Credit(decimal amount, int daysAgo)
        {
            // TimeStampTreated is set relative to now, so the credit lands the given number of
            // days back.
            return new Transaction { CrAmount = amount, TimeStampTreated = DateTime.Now.AddDays(-daysAgo) };
        }

        [Fact]
        public void EachLimitCountsOnlyTheCreditsOfItsWindow()
        {
            Wallet wallet = new Wallet { MaxMonthlyAmountReceived = 500, MaxWeeklyAmountReceived = 100 };
            Functions functions = new Functions();
            Assert.Equal("weekly limit exceeded", functions.CheckCreditLimits(new List<Transaction> { Credit(80, 2) }, 30, wallet));
            // The 1000 from 90 days ago lies outside both the week and the month, so only the 20
            // counts and no limit is reported.
            Assert.Equal("", functions.CheckCreditLimits(new List<Transaction> { Credit(1000, 90), Credit(20, 2) }, 30, wallet));
        }
    }
}
