% torneTec MATLAB integration: runs the startup of the integrated torneTec installation sets.
