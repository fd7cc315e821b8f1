namespace LandscapeSuite.Core.CarParks { 
// One line of a quantity takeoff.
public sealed class CarParkTakeoffLine { 
public string Section = "", Name = "", Unit = ""; 
public double Qty; 
public bool Count; // A count, not a length: "2 EV bays".
} }
