/*
 * Wraps a native licensing library. The constructor passes the key to ProcessDataEx, which fills
 * an ExData struct, and every property reads or combines fields of that struct. The result is
 * fixed at construction, so checking a key again needs a new instance. InitializeEx calls the
 * library's Initialize with the evaluation days only when the check found the license valid. The
 * classification properties split evaluations by key text ("evaluation" versus any other key) and
 * by the reseller flag, and OperationType turns them into one code.
 */
using System;
using System.Runtime.InteropServices;

namespace General
{
    internal class LicenseValidator
    {
        #region DLL Imports
        /// <summary>
        /// Checks the license
        /// </summary>
        /// <param name="p_strSerial"></param>
        /// <returns>Result code of the check</returns>
        [DllImport("plmodlop.dll", EntryPoint = "ProcessDataEx")]
        private static extern int ProcessDataEx(
            [MarshalAs(UnmanagedType.LPStr)]string p_strSerial,
            ref ExData exData);

        ///<summary>
        ///Initializes the library and reports the evaluation days.
        ///</summary>
        ///<param name="dwevalperiod">Evaluation period supplied by the application.</param>
        ///<returns>True on success; False on failure</returns>
        [DllImport("plmodlop.dll", EntryPoint = "Initialize")]
        public static extern int Initialize([MarshalAs(UnmanagedType.I4)] int dwevalperiod);

        ///<summary>
        ///Function Uninitializes the library.
        ///</summary>
        [DllImport("plmodlop.dll", EntryPoint = "Uninitialize")]
        public static extern void Uninitialize(int p_handle);
        #endregion

        #region Public interface
        /// <summary>
        /// Initializes the dll
        /// </summary>
        /// <returns>0 on failure, initialized value on success.</returns>
        public int InitializeEx()
        {
            // Returns 0 without calling the library when the license is invalid, so a 0 result
            // covers both an invalid license and whatever Initialize itself returns as 0.
            if (IsValid)
            {
                return Initialize(this.EvaluationDays);
            }
            return 0;
        }

        /// <summary>
        /// Creates a new license validator
        /// </summary>
        /// <param name="key">License key, evaluation or empty string for unlicensed version</param>
        public LicenseValidator(string key)
        {
            // The key is kept because the short and extended evaluation properties compare it with
            // "evaluation".
            this.key = key;
            ValidateLicense(key);
        }
        #endregion

        #region Helper stuff
        private string key;
        #region Non-public
        /// <summary>
        /// Field order, types and the U1/I4 marshalling must match the native struct, because the
        /// library writes into it by position. Each bool crosses as one byte and each int as four,
        /// so reordering or retyping a field shifts every later field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Ansi)]
        private struct ExData
        {
            [MarshalAs(UnmanagedType.U1)]
            public bool IsValid;              //VBTrue for valid, VBFalse for tampered
            [MarshalAs(UnmanagedType.U1)]
            public bool IsExpired;            //VBTrue for expired, VBFalse for not expired;
            [MarshalAs(UnmanagedType.U1)]
            public bool IsEvaluation;         //VBTrue for Evaluation License
            [MarshalAs(UnmanagedType.U1)]
            public bool IsUnlimited;          //VBTrue for unlimited License
            [MarshalAs(UnmanagedType.U1)]
            public bool IsForReseller;        //VBTrue for Reseller License
            [MarshalAs(UnmanagedType.I4)]
            public int EvaluationDays;      //Evalutation Days
            [MarshalAs(UnmanagedType.I4)]
            public int ComputersAllowed;    //Computers allowed for paremetrized license
            [MarshalAs(UnmanagedType.I4)]
            public int DaysPassed;          //Days passed
            [MarshalAs(UnmanagedType.U1)]
            public bool HasReportPack;        //VBTrue if report pack included... 
            [MarshalAs(UnmanagedType.U1)]
            public bool HasNFR;               //VBTrue for NFR License
        }

        /// <summary>
        /// Holds the check result and is written only by ValidateLicense.
        /// </summary>
        private ExData exData;

        private void InitializeResult(ref ExData data)
        {
            // Starts from a new struct, so fields not set below, such as IsForReseller and HasNFR,
            // are false.
            data = new ExData();
            data.IsValid = false;
            //true by default ...
            data.IsExpired = true;
            data.IsEvaluation = true;
            data.IsUnlimited = false;
            //-1 for failsafe initialize.
            data.EvaluationDays = -1;
            //-1 for failsafe initialize.
            data.ComputersAllowed = -1;
            //-1 for failsafe initialize.
            data.DaysPassed = -1;
            //for failsave
            data.HasReportPack = false;
        }

        private void ValidateLicense(string key)
        {
            // The pessimistic preset means that if the call throws, e.g. because the library
            // cannot be loaded, the object reports an invalid, expired evaluation and
            // OperationType gives 7.
            InitializeResult(ref this.exData);
            try
            {
                // The returned result code is not read; only the fields written into exData decide
                // the outcome.
                ProcessDataEx(key, ref this.exData);
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError(x.Message);
            }
        }
        #endregion
        #endregion

        #region License data interface
        /// <summary>
        /// Evaluation days remaining
        /// </summary>
        public int EvaluationDays
        {
            get
            {
                return this.exData.EvaluationDays;
            }
        }

        /// <summary>
        /// Indicates whether license is expired
        /// </summary>
        public bool IsExpired
        {
            get
            {
                return this.exData.IsExpired;
            }
        }

        /// <summary>
        /// Indicates whether the license is valid
        /// </summary>
        public bool IsValid
        {
            get
            {
                return this.exData.IsValid;
            }
        }

        /// <summary>
        /// Indicates whether the license is evaluation
        /// </summary>
        public bool IsEvaluation
        {
            get
            {
                return this.exData.IsEvaluation;
            }
        }

        /// <summary>
        /// Indicates whether the license is unlimited
        /// </summary>
        public bool IsUnlimited
        {
            get
            {
                return this.exData.IsUnlimited;
            }
        }

        /// <summary>
        /// Number of computers supported
        /// </summary>
        public int ComputersAllowed
        {
            get
            {
                return this.exData.ComputersAllowed;
            }
        }

        /// <summary>
        /// Days passed since the start of the evaluation
        /// </summary>
        public int DaysPassed
        {
            get
            {
                return this.exData.DaysPassed;
            }
        }

        /// <summary>
        /// Indicates whether the current license has reporting software included.
        /// </summary>
        public bool HasReportPack
        {
            get
            {
                return this.exData.HasReportPack;
            }
        }

        /// <summary>
        /// Indicates whether specified license is a valid, not expired and with genuine (non-evaluation) license.
        /// </summary>
        public bool IsLicensed
        {
            get
            {
                // All three conditions are needed; e.g. a valid, unexpired evaluation is not
                // licensed.
                return this.exData.IsValid
                    && (!this.exData.IsExpired)
                    && (!this.exData.IsEvaluation);
            }
        }

        /// <summary>
        /// Indicates whether specified customer license is a short evaluation license.
        /// </summary>
        public bool IsShortEval
        {
            get
            {
                // The key comparison is case-insensitive, so "Evaluation" also matches; the
                // reseller flag is not checked here.
                return this.exData.IsValid &&
                      (0 == String.Compare(this.key, "evaluation", true)) &&
                       this.exData.IsEvaluation && !this.exData.IsExpired;
            }
        }

        /// <summary>
        /// Indicates whether specified customer license is an expired short evaluation.
        /// </summary>
        public bool IsShortEvalExp
        {
            get
            {
                return this.exData.IsValid &&
                      (0 == String.Compare(this.key, "evaluation", true)) &&
                       this.exData.IsEvaluation && this.exData.IsExpired;
            }
        }

        /// <summary>
        /// Indicates whether specified license is an active extended evaluation.
        /// </summary>
        public bool IsExtEval
        {
            get
            {
                // Covers any key other than "evaluation" that carries the evaluation flag, except
                // reseller licenses, which have their own properties.
                return this.exData.IsValid &&
                    (0 != String.Compare(this.key, "evaluation", true)) &&
                     this.exData.IsEvaluation && !this.exData.IsExpired && !this.exData.IsForReseller;
            }
        }

        /// <summary>
        /// Indicates whether specified license is an expired extended evaluation.
        /// </summary>
        public bool IsExtEvalExp
        {
            get
            {
                return this.exData.IsValid &&
                    (0 != String.Compare(this.key, "evaluation", true)) &&
                     this.exData.IsEvaluation && this.exData.IsExpired && !this.exData.IsForReseller;
            }
        }

        /// <summary>
        /// Indicates whether specified license is an active reseller evaluation.
        /// </summary>
        public bool IsResellEval
        {
            get
            {
                // The key text is not checked, so a reseller evaluation under the "evaluation" key
                // also satisfies IsShortEval.
                return this.exData.IsValid &&
                     this.exData.IsEvaluation && !this.exData.IsExpired && this.exData.IsForReseller;
            }
        }

        /// <summary>
        /// Indicates whether specified license is an expired reseller evaluation.
        /// </summary>
        public bool IsResellEvalExp
        {
            get
            {
                return this.exData.IsValid &&
                      this.exData.IsEvaluation && this.exData.IsExpired && this.exData.IsForReseller;
            }
        }

        /// <summary>
        /// Returns the operation type as a value.
        /// 0 = licensed, 1 = shortEval, 2 = shortEvalExpired, 3 = extEval, 4 = extEvalExpired, 5 = resellerEval, 6 = resellerEvalExpired, 7 = Licensing error
        /// </summary>
        public int OperationType
        {
            get
            {
                int operationType;
                operationType = 0;
                // Branches are tested in order and the first match wins; e.g. a valid evaluation
                // under the "evaluation" key with the reseller flag gives 1, not 5. A valid
                // non-evaluation license fails every branch, because 1 to 6 need IsEvaluation, so
                // it stays 0 whatever IsExpired says. Only an invalid result reaches 7.
                if (this.IsShortEval)
                {
                    operationType = 1;
                }
                else
                    if (this.IsShortEvalExp)
                {
                    operationType = 2;
                }
                else
                    if (this.IsExtEval)
                {
                    operationType = 3;
                }
                else
                    if (this.IsExtEvalExp)
                {
                    operationType = 4;
                }
                else
                    if (this.IsResellEval)
                {
                    operationType = 5;
                }
                else
                    if (this.IsResellEvalExp)
                {
                    operationType = 6;
                }
                else
                    if (!this.IsValid)
                {
                    operationType = 7;
                }
                return operationType;
            }
        }
        #endregion
    }
}
