// The native trace library behind MTrace.cs: each named trace writes to its own file, the
// default trace (a null traceid) to standard error. Built into libMTrace.so by the csproj.
#include <cstdio>
#include <ctime>
#include <map>
#include <mutex>
#include <string>
#include <unistd.h>

namespace
{
	struct Trace
	{
		FILE* m_file = nullptr;
		unsigned m_flags = 0;
		// Indexed by paramId 1 to 5: Indent, ShowLevel, ShowThreadID, ShowDate, ShowTime.
		unsigned long long m_settings[6] = {};
	};

	std::mutex sm_lock;
	std::map<std::string, Trace> sm_traces;
	Trace sm_default = { stderr, 1 | 2 | 4 };
	// MTraceFunc scopes open on this thread.
	thread_local unsigned long long sm_depth = 0;

	Trace* Find(const char* traceid)
	{
		if (traceid == nullptr)
			return &sm_default;
		auto it = sm_traces.find(traceid);
		return it == sm_traces.end() ? nullptr : &it->second;
	}

	// Call with sm_lock held.
	void Write(Trace* trace, unsigned level, const std::string& msg)
	{
		if (trace == nullptr || trace->m_file == nullptr || (trace->m_flags & level) == 0)
			return;
		const unsigned long long* settings = trace->m_settings;
		time_t now = time(nullptr);
		tm local;
		localtime_r(&now, &local);
		char stamp[32];
		std::string line;
		if (settings[4] != 0 && strftime(stamp, sizeof stamp, "%Y-%m-%d ", &local) != 0)
			line += stamp;
		if (settings[5] != 0 && strftime(stamp, sizeof stamp, "%H:%M:%S ", &local) != 0)
			line += stamp;
		if (settings[3] != 0)
			line += std::to_string(gettid()) + " ";
		if (settings[2] != 0)
			line += level == 1 ? "Error " : level == 2 ? "Warning " : "Note ";
		line.append(settings[1] * sm_depth, ' ');
		line += msg;
		fprintf(trace->m_file, "%s\n", line.c_str());
		fflush(trace->m_file);
	}
}

extern "C"
{
	void TraceInit(const char* traceid, const char* filename, unsigned flags)
	{
		std::lock_guard<std::mutex> guard(sm_lock);
		Trace& trace = sm_traces[traceid];
		if (trace.m_file != nullptr)
			fclose(trace.m_file);
		// A file that cannot be opened leaves m_file null, so the trace's lines are dropped.
		trace.m_file = fopen(filename, "w");
		trace.m_flags = flags;
	}

	void TraceConfigure(const char* traceid, unsigned paramId, unsigned long long value)
	{
		if (paramId < 1 || paramId > 5)
			return;
		std::lock_guard<std::mutex> guard(sm_lock);
		// A trace configured before Init keeps its settings through Init.
		Trace& trace = traceid == nullptr ? sm_default : sm_traces[traceid];
		trace.m_settings[paramId] = value;
	}

	void TraceClose(const char* traceid)
	{
		std::lock_guard<std::mutex> guard(sm_lock);
		auto it = sm_traces.find(traceid);
		if (it == sm_traces.end())
			return;
		if (it->second.m_file != nullptr)
			fclose(it->second.m_file);
		sm_traces.erase(it);
	}

	void TraceWriteS(const char* traceid, unsigned level, const char* msg)
	{
		std::lock_guard<std::mutex> guard(sm_lock);
		Write(Find(traceid), level, msg);
	}

	void DefaultTraceWriteS(unsigned level, const char* msg)
	{
		std::lock_guard<std::mutex> guard(sm_lock);
		Write(&sm_default, level, msg);
	}

	void TraceFuncEnter(const char* traceid, const char* funcName)
	{
		std::lock_guard<std::mutex> guard(sm_lock);
		Write(Find(traceid), 4, std::string("Enter ") + (funcName != nullptr ? funcName : ""));
		++sm_depth;
	}

	void TraceFuncLeave(const char* traceid, const char* funcName)
	{
		std::lock_guard<std::mutex> guard(sm_lock);
		if (sm_depth > 0)
			--sm_depth;
		Write(Find(traceid), 4, std::string("Leave ") + (funcName != nullptr ? funcName : ""));
	}
}
