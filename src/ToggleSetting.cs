/*
 * An on/off switch. SetState stores the value, shows one of two knob images and can raise
 * onToggleChanged; a click flips the state and always raises the event.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Water
{
    public class ToggleSetting : MonoBehaviour
    {
        public class OnToggleChangedEvent : UnityEvent<bool> { }

        bool isOn;
        public Image knobOn;
        public Image knobOff;

        public OnToggleChangedEvent onToggleChanged = new OnToggleChangedEvent();

        public bool IsOn
        {
            get
            {
                return isOn;
            }
        }

        public void SetState(bool isOn, bool invokeEvent)
        {
            this.isOn = isOn;

            knobOn.gameObject.SetActive(isOn);
            // Follows knobOn's state, so exactly one knob is active.
            knobOff.gameObject.SetActive(!knobOn.gameObject.activeSelf);

            // Passing false lets callers set the initial state without triggering listeners.
            if (invokeEvent)
                onToggleChanged.Invoke(isOn);
        }

        public void OnClick()
        {
            SetState(!isOn, true);
        }
    }
}
