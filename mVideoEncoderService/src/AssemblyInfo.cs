// The tests reach the service's internal classes (ScheduleMonitor, ScheduleTableAdapter …).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
