/*
 * Declares heater control: switch on or off, ramp, and read feedback, setpoint and state.
 */
namespace VirgoRT.Devices
{
  public interface IoHeaterController
  {
    bool SetPowerOnOff(bool isOn);

    bool Ramp(float temp);

    float GetFeedback();

    float GetSetPoint();

    bool GetIsOn();
  }
}
