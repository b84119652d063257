/*
 * Homes equipment in stages. Start builds the list of stages: the EFEM alone first, then the
 * installed process modules together. Each Monitor call either waits on the current stage or sends
 * Home to every module of the next one. A stage ends when every module has acknowledged its token
 * and is neither busy nor initializing. An error in any module fails the run.
 */
using System.Collections.Generic;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using VirgoRT.Modules;

namespace VirgoRT.Modules
{
    public class HomeAll
    {
        /// <summary>
        /// Stages still to home, in order. The stage at index 0 is sent next.
        /// </summary>
        private List<List<IModuleEntity>> _lstModules = new List<List<IModuleEntity>>();   
        /// <summary>
        /// Token from Invoke for each module of the stage in progress. It is empty between stages.
        /// </summary>
        private Dictionary<IModuleEntity,int> _homeToken = new Dictionary<IModuleEntity,int>();  
        public HomeAll()
        {
        }
        public Result Start(params object[] objs)
        {
            List<IModuleEntity> lstPmHome = new List<IModuleEntity>();
            if (SC.GetValue<bool>("System.PMAIsInstalled")) lstPmHome.Add(Singleton<RouteManager>.Instance.PMA);
            if (SC.GetValue<bool>("System.PMBIsInstalled")) lstPmHome.Add(Singleton<RouteManager>.Instance.PMB);
            _lstModules.Clear();
            _lstModules.Add(new List<IModuleEntity>() {Singleton<RouteManager>.Instance.EFEM});
            _lstModules.Add(lstPmHome);

            return Result.RUN;
        }

        public Result Monitor(params object[] objs)
        {
            // With no process modules installed, the second stage is empty. It sends nothing, and
            // the following call returns DONE here.
            if (_homeToken.Count == 0 && _lstModules.Count == 0) return Result.DONE;
            if (_homeToken.Count > 0)
            {
                foreach (KeyValuePair<IModuleEntity, int> item in _homeToken)
                {
                    IModuleEntity module = item.Key;
                    if (module.IsError) return Result.FAIL;
                    if (!module.CheckAcked(item.Value) || module.IsBusy || module.IsInit) return Result.RUN;
                }
                _homeToken.Clear();
                if (_lstModules.Count == 0) return Result.DONE;
            }

            if (_homeToken.Count == 0)
            {
               foreach (IModuleEntity m in _lstModules[0])
                {
                    _homeToken[m] = m.Invoke("Home");
                }
                _lstModules.RemoveAt(0);
            }
            return Result.RUN;
        }

        /// <summary>
        /// With both collections empty, the next Monitor call returns DONE at once.
        /// </summary>
        public void Clear()
        {
            _lstModules.Clear();
            _homeToken.Clear();
        }
    }
}
