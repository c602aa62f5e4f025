/*
 * Holds the machine-model and customer lists of one OEM load and answers name and code lookups
 * over them. The constructor can save both lists as JSON in the user data folder, where OEM's
 * deserialize methods read them back. OEMName_Engine and GetOEMName read through OEM.Instance, so
 * they depend on the singleton's GUID and database, not only on this object.
 */
using System;
using System.Collections.Generic;
using DentalCAM.Utils;
using Newtonsoft.Json;
using ObdaRa.DTOs;

namespace DentalCAM.ViewModels.Module
{
    public class OEM_DB
    {
        /// <summary>
        /// Read once when the type is first used, so a later change of UserDataPath does not move
        /// the files.
        /// </summary>
        private static string baseDirectory = ApplicationInfo.UserDataPath;

        public const string PWD_DCM = "<dcm-password>";

        public List<OemMachineModel> Machines { get; }
        public List<Oem> Customers { get; }

        /// <summary>
        /// Stores the lists as given; a null list gets no JSON file, and foreach over it in the
        /// lookups below throws.
        /// </summary>
        public OEM_DB(List<OemMachineModel> machines, List<Oem> customers, bool serializeData)
        {
            Machines = machines;
            Customers = customers;

            if (serializeData)
            {
                SerializeOemMachineModels(machines);
                SerializeOems(customers);
            }
        }

        private void SerializeOemMachineModels(List<OemMachineModel> machines)
        {
            if (machines == null)
            {
                return;
            }

            string json = JsonConvert.SerializeObject(machines, Formatting.Indented);
            IOStreamHelper.WriteAllText(baseDirectory + @"\MachineModels.json", json);
        }

        private void SerializeOems(List<Oem> customers)
        {
            if (customers == null)
            {
                return;
            }

            string json = JsonConvert.SerializeObject(customers, Formatting.Indented);
            IOStreamHelper.WriteAllText(baseDirectory + @"\OEM.json", json);
        }

        /// <summary>
        /// Returns the model's code, not its position in the list, from the first exact name match
        /// across every OEM; -1 when none matches.
        /// </summary>
        public short GetMachineIndexByName(string machineName)
        {
            foreach (var machine in Machines)
            {
                if (machine.OemMachineModelName == machineName)
                {
                    return System.Convert.ToInt16(machine.MachineModelCode);
                }
            }

            return -1;
        }

        public string OEMName_FirmaOEM(short OEMID)
        {
            foreach (var customer in Customers)
            {
                if (System.Convert.ToInt16(customer.Code) == OEMID)
                {
                    return customer.Name.Trim('\t');
                }
            }

            return "";
        }

        public static string OEMName_CAM()
        {
            return ("DentalCAM");
        }

        /// <summary>
        /// Matches only models whose OemId equals OEM.Instance.OemGuid and whose code equals BR;
        /// "x" when none does.
        /// </summary>
        public string OEMName_Engine(Int16 BR)
        {
            foreach (var machine in Machines)
            {
                if (machine.OemId.ToString() == OEM.Instance.OemGuid && System.Convert.ToInt16(machine.MachineModelCode) == BR)
                {
                    return machine.OemMachineModelName;
                }
            }

            return "x";
        }

        /// <summary>
        /// Matches customer Id, not Code, and returns the name without trimming tabs, unlike
        /// OEMName_FirmaOEM.
        /// </summary>
        public string GetOEMName(string OEMID)
        {
            foreach (var customer in OEM.Instance.OEMDatabase.Customers)
            {
                if (customer.Id.ToString() == OEMID)
                {
                    return customer.Name;
                }
            }

            return "";
        }

        /// <summary>
        /// Reverse of OEMName_FirmaOEM: matches the tab-trimmed name exactly and returns the Code
        /// string, or an empty string.
        /// </summary>
        public string GetOEMIDByName(string OEMName)
        { 
            foreach (var Customer in Customers)
            {
                if (Customer.Name.Trim('\t') == OEMName)
                {
                    return Customer.Code;
                }
            }

            return "";
        }
    }
}
