% MATLAB local startup folder of this example MATLAB root.
