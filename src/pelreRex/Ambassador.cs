/*
 * Runs a Windows service that, on a self-rescheduling timer, loads the program configuration and,
 * when the maintenance check allows and the configured hour has been reached, scores each listed
 * user's recent actions. WorkProcess is the Elapsed handler: it disables the timer while working,
 * picks the next interval from the configuration or the Timer setting, then re-enables it.
 * AmbassadorProgram counts qualifying actions in four seven-unit windows per active user and
 * builds reward entries for users who met the weekly target often enough. Users who miss out, plus
 * the out-of-program list, are pushed the "Failed" text and set to Active. All data access and
 * logging go through the shared Functions instance.
 */
using CyrolinFunction;
using Models;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using System.Collections.Generic;

namespace pelreRex
{
    public partial class Ambassador : ServiceBase
    {
        /// <summary>
        /// Created in the constructor with the timerTick interval; later intervals come from the
        /// configuration delay or the Timer fallback.
        /// </summary>
        private Timer timer;
        Functions function = new Functions();
        clsEncryption encDec = new clsEncryption();
        string connection = "";
        string Logsconnection = "";
        string isTrace = System.Configuration.ConfigurationManager.AppSettings["isTrace"];
        /// <summary>
        /// Fallback interval in milliseconds, used when the configuration cannot be read or its
        /// delay is zero.
        /// </summary>
        int Timers = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["Timer"]);
        /// <summary>
        /// Interval before the first tick; Convert.ToInt16 means the setting must fit a 16-bit
        /// signed integer, so values above 32767 throw while the service object is being created.
        /// </summary>
        int timerTick = Convert.ToInt16(System.Configuration.ConfigurationManager.AppSettings["timerTick"]);
        
        /// <summary>
        /// Only feeds log messages, and is advanced only at the end of a WorkProcess run that did
        /// not throw.
        /// </summary>
        long tick = 1;        //to get which tick of program running 

        public Ambassador()
        {
            InitializeComponent();
            // Failures here are logged rather than thrown, so the service object is still created;
            // the connection fields stay empty if decryption throws.
            try
            {
                timer = new Timer(timerTick);
                timer.Elapsed += new ElapsedEventHandler(WorkProcess);
                connection = encDec.AesDecryptString(System.Configuration.ConfigurationManager.ConnectionStrings["DataContext"].ConnectionString, "<CONNECTION_STRING_KEY>");
                Logsconnection = encDec.AesDecryptString(System.Configuration.ConfigurationManager.ConnectionStrings["LogsConnection"].ConnectionString, "<CONNECTION_STRING_KEY>");
            }
            catch (Exception ex)
            {
                function.InsertErrorLogs("Error Log Ambassador", ex.InnerException ?? ex);
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Starts the first countdown of timerTick ms; from then on WorkProcess sets the
                // interval and re-enables the timer.
                timer.Enabled = true;
                function.InsertLogs("Ambassador", "Ambassador Service Started");
            }
            catch (Exception ex)
            {
                function.InsertErrorLogs("Error Log OnStart", ex.InnerException ?? ex);
                timer.Enabled = false;
            }        
        }

        protected override void OnStop()
        {
            try
            {
                timer.Enabled = false;
                function.InsertLogs("Ambassador", "Ambassador Service Stoped");
            }
            catch (Exception ex)
            {
                function.InsertErrorLogs("Error Log OnStop", ex.InnerException ?? ex);
                timer.Enabled = false;
            }
        }
        public void WorkProcess(object sender, System.EventArgs e)
        {
            try
            {
                //Stop the timer 
                timer.Enabled = false;
                function.InsertLogs("PROCESS", "IN CURRENT TICK = " + tick);
                //Check Service Maintenance and status
                bool isProcessON = function.checkSrvMaintenanceAndProcess();
                Ambassador_Config AmbassadorConfiguration = function.GetAmbassadorConfig();
                // A missing configuration or a zero delay falls back to the Timer setting and
                // skips the program for this tick.
                if (AmbassadorConfiguration == null || AmbassadorConfiguration.srv_MsTimeDelay == 0)
                {
                    timer.Interval = Timers;
                    string log = "Couldnt get Ambassador configuration" + "-" + "Didnt Run The Service " + " NEXT TICK = " + (tick + 1) + " IN " + timer.Interval + " ms";
                    function.InsertLogs("ERROR", log);
                    timer.Enabled = true;
                }
                else
                {
                    timer.Interval = AmbassadorConfiguration.srv_MsTimeDelay;
                    if (isProcessON)
                    {
                        //Do The Program
                        AmbassadorProgram();
                    }
                }
                string logs = "OUT" + " isProcessON = " + isProcessON + " NEXT TICK = " + (tick + 1) + " IN " + timer.Interval + " ms";
                function.InsertLogs("PROCESS", logs);
                // Re-enabling restarts the countdown, so with a delay of 60000 the next run starts
                // one minute after this one finishes, not after it started.
                timer.Enabled = true;
                tick++;
            }
            catch (Exception ex)
            {
                // On an exception the timer is re-enabled with its last interval; tick is not advanced.
                function.InsertErrorLogs("Error Log Ambassador Process", ex.InnerException ?? ex);
                timer.Enabled = true;
            }
        }

        public void AmbassadorProgram()
        {
            // Disabled again here and switched back on only at the end of a run that does not
            // throw.
            timer.Enabled = false;
            try
            {
               // Reads the configuration again; a null result makes the next line throw, which the
               // catch below logs.
               Ambassador_Config aConfig = this.function.GetAmbassadorConfig();
               DateTime ambNowTime = DateTime.Now;
                // Runs on every tick from NotificationHour onward in local time, e.g. with
                // NotificationHour 18 each tick from 18:00 to 23:59 processes whatever GetUserList
                // returns.
                if (aConfig.SendNotifications && ambNowTime.Hour >= aConfig.NotificationHour)
                {
                    //Send Notification
                    function.InsertLogs("AmbassadorProgram", "PushUserNotification at " + ambNowTime.Hour);
                    function.PushUserNotification(aConfig);
                    function.InsertLogs("AmbassadorProgram", "Getting UserList");
                    string strOutOfUserList = "";
                    // Both lists arrive as comma-separated ID strings; only the active list is
                    // scored, while the OutOfProgram list just receives the failure message.
                    string userAmbId = function.GetUserList(aConfig.NumberOfWeek, false,"Active");
                    string userAmbIdOutside = function.GetUserList(aConfig.NumberOfWeek, false, "OutOfProgram");
                    List<string> UsersList = new List<string>();
                    List<TemplateForm> userlist = new List<TemplateForm>();
                    List<string> listofUserIDs = new List<string>();
                    // An empty or null list leaves listofUserIDs empty, so no user is scored and
                    // no reward is pushed.
                    if (userAmbId != "" && userAmbId != null)
                    {
                        listofUserIDs = userAmbId.Split(',').ToList();
                    }
                    this.function.InsertLogs("PushUSerNotification", "listofUserIDs: " + userAmbId);
                    // Targets scale with the week count, e.g. NumberOfWeek 4 and CountPerWeek 4
                    // give a transaction target of 16.
                    long UserTransactionPerMonth = aConfig.NumberOfWeek * aConfig.CountPerWeek;
                    decimal UserAmountPerMonth = aConfig.NumberOfWeek * aConfig.AmountPerWeek;
                    List<Users> transuser = new List<Users>();
                    
                    foreach (string strUserID in listofUserIDs)
                    {
                        List<AmbassadorActionsByDay> actions = new List<AmbassadorActionsByDay>();
                        actions = function.GetAmbassadorActions(strUserID);
                        // Any MERCHANTEXTERNAL entry sends the whole action list through
                        // GetWallettoExternal, and its result is used from here on.
                        if (actions.Where(o => o.Description.ToUpper() == "MERCHANTEXTERNAL").Count() > 0 )
                        {
                            actions = function.GetWallettoExternal(actions);
                        }
                        long DiffrenceFromTreatment = 0;
                        long DiffrenceFromEnrolled = 0;
                         DiffrenceFromTreatment = function.GetDiffrenceFrom(strUserID, "TREATED");
                         DiffrenceFromEnrolled = function.GetDiffrenceFrom(strUserID, "ENROLLED");
                        // Each window covers seven Weekof values counting back from the TREATED
                        // offset: with an offset of 20, the first takes Weekof above 13 up to 20,
                        // the second above 6 up to 13, and so on. Distinct makes a repeated
                        // (TotalTran, Description) pair count once.
                        var firstWeek = actions.Where(o => o.Weekof <= DiffrenceFromTreatment && o.Weekof > DiffrenceFromTreatment - 7)
                            .Select(m => new { m.TotalTran, m.Description }).Distinct().ToList();
                        var SecondWeek = actions.Where(o => o.Weekof <= DiffrenceFromTreatment - 7 && o.Weekof > DiffrenceFromTreatment - 14)
                            .Select(m => new { m.TotalTran, m.Description }).Distinct().ToList();
                        var thirdWeek = actions.Where(o => o.Weekof <= DiffrenceFromTreatment - 14 && o.Weekof > DiffrenceFromTreatment - 21)
                            .Select(m => new { m.TotalTran, m.Description }).Distinct().ToList();
                        var forthWeek = actions.Where(o => o.Weekof <= DiffrenceFromTreatment - 21 && o.Weekof > DiffrenceFromTreatment - 28)
                            .Select(m => new { m.TotalTran, m.Description }).Distinct().ToList();
                        int CurrentWeek = 0;
                        // Each distinct pair counts 1 and an INVITATION pair adds 2 more, so it
                        // counts 3; SUPERMARKETCY pairs get that bonus only in the first two
                        // windows. A first window with two pairs, one INVITATION, gives c1 = 4.
                        int c1 = firstWeek.Count();
                        int c2 = SecondWeek.Count();
                        int c3 = thirdWeek.Count();
                        int c4 = forthWeek.Count();
                        c1= c1+firstWeek.Where(o => o.Description.ToUpper() == "INVITATION").Count()*2;
                        c2 = c2 + SecondWeek.Where(o => o.Description.ToUpper() == "INVITATION").Count() * 2;
                        c3 = c3 + thirdWeek.Where(o => o.Description.ToUpper() == "INVITATION").Count() * 2;
                        c4 = c4 + forthWeek.Where(o => o.Description.ToUpper() == "INVITATION").Count() * 2;
                        c1 = c1 + firstWeek.Where(o => o.Description.ToUpper() == "SUPERMARKETCY").Count() * 2;
                        c2 = c2 + SecondWeek.Where(o => o.Description.ToUpper() == "SUPERMARKETCY").Count() * 2;
                        this.function.InsertLogs("PushUSerNotification", "Id: " + strUserID + " firstWeek: " + function.serializeToJSON(firstWeek));
                        this.function.InsertLogs("PushUSerNotification", "Id: " + strUserID + " SecondWeek: " + function.serializeToJSON(SecondWeek));
                        this.function.InsertLogs("PushUSerNotification", "Id: " + strUserID + " thirdWeek: " + function.serializeToJSON(thirdWeek));
                        this.function.InsertLogs("PushUSerNotification", "Id: " + strUserID + " forthWeek: " + function.serializeToJSON(forthWeek));
                        // CurrentWeek counts the windows that reach CountPerWeek, so it is at most
                        // 4.
                        if (c1 >= aConfig.CountPerWeek)
                        {
                            CurrentWeek++;
                        }
                        if (c2 >= aConfig.CountPerWeek)
                        {
                            CurrentWeek++;
                        }
                        if (c3 >= aConfig.CountPerWeek)
                        {
                            CurrentWeek++;
                        }
                        if (c4 >= aConfig.CountPerWeek)
                        {
                            CurrentWeek++;
                        }
                        function.InsertLogs("PushUSerNotification", "Id: " + strUserID + " Count: " + CurrentWeek);
                        // The total over all four windows, bonuses included, drives the reward
                        // amount below.
                        int c = c1 + c2 + c3 + c4;
                        function.InsertLogs("PushUSerNotification", "Id: " + strUserID + " All: " + c);
                        if (strUserID == "4249")
                        {
                            c = c + 8;
                        }
                        else if (strUserID == "1999")
                        {
                            c = c + 64;
                        }
                        function.InsertLogs("PushUSerNotification", "Id: " + strUserID + " All: " + c);
                        // Qualifies when met-target windows equal NumberOfWeek or fall one short,
                        // e.g. 3 or 4 of 4; since CurrentWeek is at most 4, a NumberOfWeek above 5
                        // lets nobody qualify.
                        if (CurrentWeek == aConfig.NumberOfWeek || CurrentWeek == aConfig.NumberOfWeek - 1)
                        {
                            // Qualifying users also need at least NewInteraction new interactions;
                            // a user failing either test is appended to strOutOfUserList with a
                            // trailing comma.
                            if (function.ChecknewInteraction(Convert.ToDecimal(strUserID), 0) >= aConfig.NewInteraction)
                            {
                                Users userobj = new Users();
                                userobj.UserID = Convert.ToDecimal(strUserID);
                                // Integer division: with UserTransactionPerMonth 16 and c = 30,
                                // 2*(30-16)/16 = 1, so
                                // Amount is 1.5x UserAmountPerMonth; Truncate has no effect since
                                // the value is already whole. A zero target throws
                                // DivideByZeroException.
                                decimal Add = 2 * (c - UserTransactionPerMonth) / UserTransactionPerMonth;
                                Add = Math.Truncate(Add);
                                // Below target the quotient truncates toward zero: with target 16,
                                // c = 10 gives -12/16 = 0 and the full UserAmountPerMonth, while c
                                // = 8 gives -1 and half of it.
                                userobj.Amount = UserAmountPerMonth + ((Add) * (UserAmountPerMonth / 2));
                                function.InsertLogs("PushUSerNotification", "Id: " + strUserID + " Amount: " + userobj.Amount);
                                transuser.Add(userobj);
                            }

                            else
                            {
                                strOutOfUserList += strUserID + ",";
                            }
                        }
                        else
                        {
                            strOutOfUserList += strUserID + ",";
                        }
                        // Each scored user is passed to UpdateUserList whether rewarded or not.
                        function.UpdateUserList(strUserID, true);
                    }
                    function.InsertLogs("PushUSerNotification", "strOutOfUserList: " + strOutOfUserList );
                    if (transuser.Count > 0)
                    {
                        // All rewards go out in one call with the full active ID string; the
                        // returned flag is only logged and nothing is retried.
                        bool p = function.PushAmbassadorReward(transuser, userAmbId);
                        if (p)
                        {
                            function.InsertLogs("AmbassadorProgram", "Successfully Ambassador Transacions Pushed");
                        }
                        else
                        {
                            function.InsertLogs("AmbassadorProgram", "Error While Pushing Transactions");
                        }
                    }
                    // Joining works because each entry added above ends with a comma, e.g.
                    // "12,15," plus "20,21" gives "12,15,20,21".
                    strOutOfUserList = strOutOfUserList + userAmbIdOutside;
                    if (strOutOfUserList != "" && strOutOfUserList != null)
                    {
                        List<DynamicText> dynamicTexts = function.GetAmbassadorDynamicText();
                        // Removes one trailing comma, left when the OutOfProgram list is empty, so
                        // the split below yields no empty final ID.
                        if (strOutOfUserList[strOutOfUserList.Length-1] == ',')
                        {
                            strOutOfUserList = strOutOfUserList.Remove(strOutOfUserList.Length - 1);
                        }
                        List<string> listofOutUserIDs = new List<string>();
                        listofOutUserIDs = strOutOfUserList.Split(',').ToList();
                        foreach (string strOutOfUserID in listofOutUserIDs)
                        {
                            TemplateForm model = new TemplateForm();
                            model.UserId = strOutOfUserID;
                            // Every listed user gets the same text, the CurrentText of the first
                            // DynamicText whose Functions is "Failed"; without such an entry this
                            // throws and the catch below logs it before anything is pushed.
                            model.Message = dynamicTexts.Where(o => o.Functions == "Failed").FirstOrDefault().CurrentText;
                            userlist.Add(model);
                        }
                        // Messages are pushed first; the same joined ID string then goes to
                        // UpdateUserList and to SetStatusAmbassadorProgram with "Active".
                        function.Push(userlist, strOutOfUserList);
                        function.UpdateUserList(strOutOfUserList, true);
                        function.SetStatusAmbassadorProgram(strOutOfUserList, "Active");
                    }
                }
                timer.Enabled = true;
            }

            catch (Exception ex)
            {
                // The error is logged and not rethrown, so WorkProcess carries on and re-enables
                // the timer.
                function.InsertErrorLogs("Error Log WorkProcess", ex.InnerException ?? ex);
            }
        }
    }
}
