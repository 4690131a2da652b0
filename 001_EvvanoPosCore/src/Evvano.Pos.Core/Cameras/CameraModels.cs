/*
 * Names the camera brands recognised, with Other for any brand not listed.
 */
namespace Evvano.Pos.Cameras;

public enum CameraBrand { Hikvision, Dahua, Uniview, Other }
