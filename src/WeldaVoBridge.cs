/*
 * Hands license callbacks between unmanaged code and .NET: the unmanaged side registers function
 * pointers as ints through the setters, and the call methods turn each stored pointer into a
 * StdCall delegate and invoke it, reading results back through ref parameters. The pointers and
 * the start page live in static fields, so every instance shares them. ShowUI runs the DotNetUI
 * dialog on its own STA thread, waits for it to close, and returns the dialog's ReturnResult as an
 * int.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using WeldaVo;

namespace WeldaVo
{
    /// <summary>
    /// The class has no per-instance state, and each call method fetches the current pointer
    /// through its getter on every call, so a later setter call replaces the target for all
    /// instances.
    /// </summary>
    internal class WeldaVoBridge     
    {
        //Callbacks which are now stored from the unmanaged side.
        static int _activationCallback;
        static int _deactivationCallback;
        static int _commitAndUpdateTimersCallback;
        static int _getStateCallback;
        static int _originalLicenseKeyCallback;
        static int _generateOfflineActivationRequestCallback;
        static int _offlineActivationCallback;

        //startPageURI string
        static string _startPageURI;


        public WeldaVoBridge()
        {  }


        //returns the Funtion pointer for activationFunction
        public int GetActivationFunction()
        {
            // Each getter returns 0 until its setter has run, and the call methods pass that value
            // straight to new IntPtr.
            return _activationCallback;
        }

        //returns the Funtion pointer for deactivationFunction
        public int GetDeactivationFunction()
        {
            return _deactivationCallback;
        }

        //returns the Funtion pointer for commitAndUpdateTimersFunction
        public int GetCommitAndUpdateTimersFunction()
        {
            return _commitAndUpdateTimersCallback;
        }

        //returns the Funtion pointer for getStateFunction
        public int GetGetStateFunction()
        {
            return _getStateCallback;
        }

        //returns the Funtion pointer for getOriginalLicenseKeyFunction
        public int GetOriginalLicenseKeyFunction()
        {
            return _originalLicenseKeyCallback;
        }

        //returns the Funtion pointer for offlineGenerateActivationReqFunction
        public int GetGenerateOfflineActivationReqFunction()
        {
            return _generateOfflineActivationRequestCallback;
        }

        //returns the Funtion pointer for offlineActivationFunction
        public int GetOfflineActivationFunction()
        {
            return _offlineActivationCallback;
        }

        //set the Generate OfflineActivationRequest Function used for offline activation
        public int SetGenerateOfflineActivationRequestFunction(ref int offlineGenerateActivationRequestFunction)
        {
            // The ref parameter is only read: its value is copied into the static field and the
            // caller's variable is left as it was. The return is always 0, whatever the input, so
            // a zero pointer is stored without complaint.
            _generateOfflineActivationRequestCallback = offlineGenerateActivationRequestFunction;
            return 0;
        }

        //set the Offline Activation Function used for offline activation
        public int SetOfflineActivationFunction(ref int offlineeActivationFunction)
        {
            _offlineActivationCallback = offlineeActivationFunction;
            return 0;
        }

        // Sets original license key  Function Callback function
        public int SetOriginalLicenseKeyFunction(ref int originalLicenseKeyFunction)
        {
            _originalLicenseKeyCallback = originalLicenseKeyFunction;
            return 0;
        }

        // Sets the Activation  Function Callback function
        public int SetActivationFunction(ref int activationFunction)
        {
            _activationCallback = activationFunction;
            return 0;
        }

        // Sets the Deactivation  Function Callback function
        public int SetDeactivationFunction(ref int deactivationFunction)
        {
            _deactivationCallback = deactivationFunction;
            return 0;
        }

        // Sets the CommitAndUpdateTimers Function Callback function
        public int SetCommitAndUpdateTimersFunction(ref int CommitAndUpdateTimersFunction)
        {
            _commitAndUpdateTimersCallback = CommitAndUpdateTimersFunction;
            return 0;
        }

        //Sets the GetState Function Callback function 
        public int SetGetStateFunction(ref int GetStateFunction)
        {
            _getStateCallback = GetStateFunction;
            return 0;

        }

        //set the Home/Start Page for the Web browser
        public int SetStartPageFunction(ref string startPageURI)
        {
            _startPageURI = startPageURI;
            return 0;
        }


        public void callGetStateFunction(ref string licenseState)
        {
            // The int is wrapped as an IntPtr and converted to the StdCall delegate declared
            // below. If the getter still returns 0, GetDelegateForFunctionPointer throws instead
            // of producing a delegate, so the setter must run first.
            IntPtr getStateFunctionPtr = new IntPtr(GetGetStateFunction());
            getStateFunction gsf = (getStateFunction)Marshal.GetDelegateForFunctionPointer(getStateFunctionPtr, typeof(getStateFunction));

            //call the function here
            gsf(ref licenseState);
        }


        public void callGetOriginalLicenseKeyFunction(ref string licenseKey)
        {
            // licenseKey is passed by ref so the unmanaged function can hand back a new string,
            // which replaces the caller's variable.
            IntPtr pGetOriginalLicenseKeyFunction = new IntPtr(GetOriginalLicenseKeyFunction());
            getOriginalLicenseKeyFunction gotOriginalLicenseKeyFunction = (getOriginalLicenseKeyFunction)Marshal.GetDelegateForFunctionPointer(pGetOriginalLicenseKeyFunction, typeof(getOriginalLicenseKeyFunction));

            gotOriginalLicenseKeyFunction(ref licenseKey);
            
        }


        //calls the deactivation function  
        public int callDeactivationFunction()
        {
            // Deactivation relies on two callbacks, called in order. The original-license-key
            // callback fills licenseKey first, and that key is then passed to the deactivation
            // callback, so both setters must have run. If the first callback leaves the string
            // untouched, the empty starting value is what gets passed on.
            string licenseKey = "";
            callGetOriginalLicenseKeyFunction(ref licenseKey);

            IntPtr deactivationFunctionPtr = new IntPtr(GetDeactivationFunction());
            deactivationFunction df = (deactivationFunction)Marshal.GetDelegateForFunctionPointer(deactivationFunctionPtr, typeof(deactivationFunction));

            //call the function here with an outcome.
            int outcome = 0;
            // outcome starts at 0 and is passed by ref, so the method returns whatever the callee
            // writes, or 0 if it writes nothing.
            df(licenseKey, ref outcome);

            //return the ouutcome
            return outcome;
        }

        //Caller Activation Function
        public int callActivationFunction(string licenseKey)
        {
            IntPtr activationFunctionPtr = new IntPtr(GetActivationFunction());
            activationFunction af = (activationFunction)Marshal.GetDelegateForFunctionPointer(activationFunctionPtr, typeof(activationFunction));

            //call the function here with an outcome.
            int outcome = 0;
            // Unlike deactivation, the caller supplies the key directly here, and no key lookup
            // happens first.
            af(licenseKey, ref outcome);

            //return the ouutcome
            return outcome;
        }

        //Caller Generate Offline Activation Request Function
        public int callGenerateOfflineActivationReqFunction(string licenseKey)
        {
            IntPtr pGenerateOfflineActivationReqFunction = new IntPtr(GetGenerateOfflineActivationReqFunction());
            offlineGenerateActivationReqFunction gofon = (offlineGenerateActivationReqFunction)Marshal.GetDelegateForFunctionPointer(pGenerateOfflineActivationReqFunction, typeof(offlineGenerateActivationReqFunction));

            //call the function here with an outcome.
            int outcome = 0;
            // Follows the same outcome pattern as activation, but goes through the pointer stored
            // by SetGenerateOfflineActivationRequestFunction.
            gofon(licenseKey, ref outcome);

            //return the ouutcome
            return outcome;
             
        }

        //Caller Complete Offline Activation
        public int callOfflineActivationFunction()
        {
            IntPtr pOfflineActivationFunction =new IntPtr(GetOfflineActivationFunction());
            offlineActivationFunction oaf = (offlineActivationFunction)Marshal.GetDelegateForFunctionPointer(pOfflineActivationFunction, typeof(offlineActivationFunction));

            //call the function here with an outcome.
            int outcome = 0;
            // No key is passed here; the callee receives only the outcome slot to fill.
            oaf(ref outcome);

            //return the ouutcome
            return outcome;

        }


        /// <summary>
        /// Each delegate is marked StdCall so the marshaller calls the stored pointers with that
        /// convention. A delegate's parameters must match the unmanaged function it is bound to.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void activationFunction(string licenseKey, ref int outcome);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void commitAndUpdateTimersFunction(string licenseKey, ref int outcome);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void deactivationFunction(string licenseKey, ref int outcome);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void getOriginalLicenseKeyFunction(ref string licenseKey);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void getStateFunction(ref string licenseState);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void offlineActivationFunction(ref int outcome);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void offlineGenerateActivationReqFunction(string licenseKey, ref int outcome);
       

        [STAThread]
        public int ShowUI(string licenseState)
        {
            // The event is handed to the worker, which sets it once the dialog has closed and its
            // result has been copied.
            ManualResetEvent mre = new ManualResetEvent(false);

            Work work = new Work();
            work.LicenseState = licenseState;
            work.mre = mre;

            ThreadStart ts = new ThreadStart(work.DoWork);
            Thread thread = new Thread(ts);

            // WinForms dialogs need a single-threaded apartment. The apartment state must be set
            // before Start, because it cannot be changed once the thread is running.
            thread.SetApartmentState(ApartmentState.STA);            
            thread.Start();
            // Join blocks the calling thread until DoWork returns, which happens only after
            // ShowDialog ends.
            thread.Join();

            // DoWork sets the event as its last step, so in the normal flow it is already signaled
            // here and WaitOne returns at once.
            mre.WaitOne();

            // The DialogResult enum is cast to its numeric value; for example, DialogResult.OK
            // gives 1 and DialogResult.Cancel gives 2.
            return (int) work.ReturnResult;
        }

        /// <summary>
        /// Carries the license state into the UI thread and the dialog result back out, with the
        /// event as the completion signal.
        /// </summary>
        private class Work
        {
            private DotNetUI ui;
            private string licenseState;      
            public ManualResetEvent mre;
            public DialogResult dialogResult;
            /// <summary>
            /// The property forwards to the form, so reading it before DoWork has created ui throws
            /// a NullReferenceException. ShowUI reads it only after Join.
            /// </summary>
            public DialogResult ReturnResult
            {
                get { return ui.ReturnResult; }
                set { ui.ReturnResult = value; }
            }
            public void DoWork()
            {
                ui = new DotNetUI();
                ui.SetSAState(licenseState);
                ui.TopLevel = true;//for app

                // ShowDialog blocks this worker thread until the form closes. dialogResult keeps
                // the value ShowDialog returned, while ShowUI returns the form's own ReturnResult
                // property.
                dialogResult = ui.ShowDialog(); 

                ReturnResult = ui.ReturnResult;

                // The event is signaled only after the result has been read, so a waiter never
                // sees a partial value.
                mre.Set();

                
            }

            /// <summary>
            /// ShowUI sets this before the thread starts, and DoWork passes it to the form through
            /// SetSAState.
            /// </summary>
            public string LicenseState
            {
                get { return licenseState; }
                set { licenseState = value; }
            }

        }

        
    }
   
}
