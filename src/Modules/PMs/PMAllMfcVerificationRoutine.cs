/*
 * Runs the single-MFC verification for up to four gas lines, one after another, against one
 * chamber. Init stores which lines to check and their MFC names. Start then builds a fresh child
 * routine for each flagged line. Monitor is polled and advances the children in fixed order, MFC1
 * to MFC4, each under its own step id. A failure in any child stops all gases and closes the
 * process valve.
 */
namespace VirgoRT.Modules.PMs
{
    using Torrozo.Core.RT.Routine;
    using VirgoRT.Devices;

    internal class PMAllMfcVerificationRoutine : PMRoutineBase
    {
        private enum RoutineStep
        {
            MFC1,
            MFC2,
            MFC3,
            MFC4
        }

        private PumpDownRoutine _pumpdownRoutine;
        private string[] _normalMfc;
        private bool[] _isCheckMfcs;
        private float _normalMfcFlow;

        public PMAllMfcVerificationRoutine(JetPM chamber, PumpDownRoutine pumpDownRoutine)
            : base(chamber)
        {
            Name = "All MFC Verification";
            bUINotify = true;
            _pumpdownRoutine = pumpDownRoutine;
        }

        /// <summary>
        /// Both arrays are read at indexes 0 to 3 in Start, so each needs at least four elements.
        /// </summary>
        internal void Init(string[] normalMfc, bool[] IsCheckMfc)
        {
            _normalMfc = normalMfc;
            _normalMfcFlow = 200;
            _isCheckMfcs = IsCheckMfc;
        }

        PMMfcVerificationRoutine mfc1, mfc2, mfc3, mfc4;

        /// <summary>
        /// Each child gets a count of 10, which puts it in ten-point mode, where its setpoints come
        /// from the MFC scale. Unflagged slots stay null and are skipped in Monitor.
        /// </summary>
        public Result Start(params object[] objs)
        {
            Reset();
            mfc1 = null;
            mfc2 = null;
            mfc3 = null;
            mfc4 = null;
            if (_isCheckMfcs[0])
            {
                mfc1 = new PMMfcVerificationRoutine(_chamber, _pumpdownRoutine);
                mfc1.Init(_normalMfc[0], _normalMfcFlow, 10);
            }
            if (_isCheckMfcs[1])
            {
                mfc2 = new PMMfcVerificationRoutine(_chamber, _pumpdownRoutine);
                mfc2.Init(_normalMfc[1], _normalMfcFlow, 10);
            }
            if (_isCheckMfcs[2])
            {
                mfc3 = new PMMfcVerificationRoutine(_chamber, _pumpdownRoutine);
                mfc3.Init(_normalMfc[2], _normalMfcFlow, 10);
            }
            if (_isCheckMfcs[3])
            {
                mfc4 = new PMMfcVerificationRoutine(_chamber, _pumpdownRoutine);
                mfc4.Init(_normalMfc[3], _normalMfcFlow, 10);
            }
            return Result.RUNNING;
        }

        /// <summary>
        /// A pending child throws a break and yields RUNNING, so later children wait their turn.
        /// DONE comes only after every non-null child has finished, or at once if no line was
        /// flagged.
        /// </summary>
        public Result Monitor()
        {
            try
            {
                if (mfc1 != null)
                    ExecuteRoutine((int)RoutineStep.MFC1, mfc1);
                if(mfc2 != null)
                    ExecuteRoutine((int)RoutineStep.MFC2, mfc2);
                if(mfc3 != null)
                    ExecuteRoutine((int)RoutineStep.MFC3, mfc3);
                if(mfc4 != null)
                    ExecuteRoutine((int)RoutineStep.MFC4, mfc4);
            }
            catch (RoutineBreakException)
            {
                return Result.RUNNING;
            }
            catch (RoutineFaildException)
            {
                _chamber.StopAllGases();
                _chamber.SetValveOnOff(ValveType.PROCESS, false);
                return Result.FAIL;
            }
            return Result.DONE;
        }

        /// <summary>
        /// This does not abort the child routines; it only stops gas and closes the process valve.
        /// </summary>
        public void Abort()
        {
            _chamber.StopAllGases();
            _chamber.SetValveOnOff(ValveType.PROCESS, false);
        }
    }
}
