/*
 * Step records whether a route stage is needed and its module, slot and recipe. Sequence keeps a
 * fixed array of seven steps and a current position. NextStep scans forward from that position for
 * the first needed step and can move the position onto it.
 */
using MECF.Framework.Common.Equipment;
using VirgoRT.Devices;

namespace VirgoRT.Scheduler
{
    public class Step
    {
        public bool Need;
        public ModuleName Chamber; //装片或开始时为LA,缓冲时为PM,卸片或结束时为UA
        public int Slot;    //装片或开始时为_startSlot,缓冲时为0,卸片或结束时为_endSlot
        public string Recipe;

        public Step(bool need, ModuleName chamber, int slot, string recipe)
        {
            Need = need;
            Chamber = chamber;
            Slot = slot;
            Recipe = recipe;
        }
    }

    public class Sequence
    {
        public Step[] Steps => _steps;
        /// <summary>
        /// The StepID value is cast to an int index into _steps.
        /// </summary>
        private StepID _curStep = StepID.Source;

        public Sequence()
        {
        }

        /// <summary>
        /// Every step is marked needed, with slot 0 and no recipe.
        /// </summary>
        private Step[] _steps =
        {
            new Step(true, ModuleName.LoadLock, 0, string.Empty),
            new Step(true, ModuleName.LLA, 0, string.Empty),
            new Step(true, ModuleName.AtmRobot, 0, string.Empty),
            new Step(true, ModuleName.PMA, 0, string.Empty),
            new Step(true, ModuleName.PMB, 0, string.Empty),
            new Step(true, ModuleName.LLA, 0, string.Empty),
            new Step(true, ModuleName.LoadLock, 0, string.Empty)
        };

        /// <summary>
        /// The scan includes the current step itself, so repeated calls return the same step.
        /// Example: with the position at index 3, PMA is returned. Null is returned once the
        /// position passes the last index.
        /// </summary>
        public Step NextStep(bool move = true)
        {
            //拷贝出_curStep，防止直接被贴上_curStep
            var tempStep = _curStep;
            for (; (int)tempStep < _steps.Length; tempStep++)
            {
                if (_steps[(int)tempStep].Need)
                {
                    if (move)
                        _curStep = tempStep;

                    return _steps[(int)tempStep];
                }
            }

            return null;
        }
    }
}
