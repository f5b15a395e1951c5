/*
 * Coroutine yield instruction that keeps waiting while the loading screen reports it is working.
 */
using UnityEngine;
using LansaLix.Loading;


public class WaitForLoadingDone : CustomYieldInstruction {

    public override bool keepWaiting { get { return LoadingScreen.IsWorking(true); } }

}
