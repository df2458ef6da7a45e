/*
 * Enables view refresh on Awake, then calls MVVMViewModel.RefreshAllNeededViews once per frame in
 * LateUpdate.
 */
using UnityEngine;
using VM.MVVM;

namespace PC
{
    public class PCCoroutineHost : MonoBehaviour
    {
        public void Awake()
        {
            MVVMViewModel.RefreshAllNeededViewsEnabled = true;
        }

        public void LateUpdate()
        {
            MVVMViewModel.RefreshAllNeededViews();
        }
    }
}
