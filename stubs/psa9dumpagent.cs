// Stand-in for the panel's psa9dumpagent library: the dump agent that reads the host folder named by
// ZALNOTOR_ROOT and writes dumps into the local repository.
using System;
using psadumpagent;

namespace psa9dumpagent
{
    public class PsaDumpEnv : DumpEnv
    {
        public string MainDumpFileName { get; private set; }

        public PsaDumpEnv(DumpParams dumpParams) : base(dumpParams)
        {
            throw new NotImplementedException("PsaDumpEnv");
        }

        public void SelectAll() { throw new NotImplementedException("PsaDumpEnv.SelectAll"); }
        public void SelectServer() { throw new NotImplementedException("PsaDumpEnv.SelectServer"); }
        public void SelectAdminInfo() { throw new NotImplementedException("PsaDumpEnv.SelectAdminInfo"); }
        public void SelectResellers(string[] names) { throw new NotImplementedException("PsaDumpEnv.SelectResellers"); }
        public void SelectResellersById(string[] ids) { throw new NotImplementedException("PsaDumpEnv.SelectResellersById"); }
        public void SelectClients(string[] names) { throw new NotImplementedException("PsaDumpEnv.SelectClients"); }
        public void SelectClientsById(string[] ids) { throw new NotImplementedException("PsaDumpEnv.SelectClientsById"); }
        public void SelectDomains(string[] names) { throw new NotImplementedException("PsaDumpEnv.SelectDomains"); }
        public void SelectDomainsById(string[] ids) { throw new NotImplementedException("PsaDumpEnv.SelectDomainsById"); }
        public void ExcludeResellers(string[] names) { throw new NotImplementedException("PsaDumpEnv.ExcludeResellers"); }
        public void ExcludeClients(string[] names) { throw new NotImplementedException("PsaDumpEnv.ExcludeClients"); }
        public void ExcludeDomains(string[] names) { throw new NotImplementedException("PsaDumpEnv.ExcludeDomains"); }
        public void Dump() { throw new NotImplementedException("PsaDumpEnv.Dump"); }

        public Tuple<ulong, ulong> CalculateBackupSize(bool incremental, bool useFtp)
        {
            throw new NotImplementedException("PsaDumpEnv.CalculateBackupSize");
        }

        public override Tuple<string, string, string, string> GetMainDumpInfo()
        {
            throw new NotImplementedException("PsaDumpEnv.GetMainDumpInfo");
        }
    }
}
